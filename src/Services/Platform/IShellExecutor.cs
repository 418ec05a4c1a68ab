namespace Perceptron.Services.Platform;

/// <summary>
/// Executes shell commands in a cross-platform way.
/// On Windows, runs commands via cmd.exe.
/// On macOS/Linux, runs commands via /bin/sh.
/// </summary>
public interface IShellExecutor
{
    /// <summary>
    /// Executes a shell command and waits for it to complete.
    /// </summary>
    /// <param name="command">The command to execute.</param>
    /// <param name="arguments">Arguments to the command.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="timeoutMs">Timeout in milliseconds.</param>
    /// <returns>Shell result with exit code, stdout, and stderr.</returns>
    Task<ShellResult> ExecuteAsync(string command, string arguments, CancellationToken cancellationToken = default, int timeoutMs = 30000);

    /// <summary>
    /// Executes a shell command string and waits for it to complete.
    /// Uses the platform's shell to interpret the command string.
    /// </summary>
    /// <param name="shellCommand">The full shell command string.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="timeoutMs">Timeout in milliseconds.</param>
    /// <returns>Shell result with exit code, stdout, and stderr.</returns>
    Task<ShellResult> ExecuteShellAsync(string shellCommand, CancellationToken cancellationToken = default, int timeoutMs = 30000);
}
