/*
 * Runs external programs with stdout and stderr captured and a per-call timeout, and returns each
 * outcome as a ShellResult. ExecuteAsync starts the given program directly with its argument
 * string. ExecuteShellAsync hands a whole command line to cmd.exe /c on Windows, or to /bin/bash
 * -c elsewhere. Both build a ProcessStartInfo and pass it to RunProcessAsync. That method joins
 * caller cancellation with the timeout, reads both streams while waiting for exit, and turns
 * timeouts and launch failures into result values. Caller cancellation is rethrown.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Platform;

/// <summary>
/// Direct Process.Start shell command execution.
/// </summary>
public class ShellExecutor : IShellExecutor
{
    private readonly ILogger<ShellExecutor> _logger;

    public ShellExecutor(ILogger<ShellExecutor> logger)
    {
        _logger = logger;
    }

    public async Task<ShellResult> ExecuteAsync(
        string command,
        string arguments,
        CancellationToken cancellationToken = default,
        int timeoutMs = 30000)
    {
        _logger.LogDebug("Executing: {Command} {Arguments}", command, arguments);

        // UseShellExecute must be false for the output streams to be redirected, and
        // CreateNoWindow stops a console window from opening.
        var psi = new ProcessStartInfo
        {
            FileName = command,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        return await RunProcessAsync(psi, cancellationToken, timeoutMs).ConfigureAwait(false);
    }

    public async Task<ShellResult> ExecuteShellAsync(
        string shellCommand,
        CancellationToken cancellationToken = default,
        int timeoutMs = 30000)
    {
        _logger.LogDebug("Executing shell command: {Command}", shellCommand);

        ProcessStartInfo psi;
        if (OperatingSystem.IsWindows())
        {
            psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c {shellCommand}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }
        else
        {
            // Inner double quotes are backslash-escaped so bash gets the command as one -c string.
            // For example, echo "hi" becomes -c "echo \"hi\"".
            psi = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{shellCommand.Replace("\"", "\\\"")}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        return await RunProcessAsync(psi, cancellationToken, timeoutMs).ConfigureAwait(false);
    }

    private async Task<ShellResult> RunProcessAsync(
        ProcessStartInfo psi,
        CancellationToken cancellationToken,
        int timeoutMs)
    {
        try
        {
            using var process = new Process { StartInfo = psi };
            // The linked source fires on either the caller's token or the timeout, so one token
            // governs the reads and the wait. With the default timeoutMs of 30000, it fires after
            // 30 seconds.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeoutMs);

            process.Start();

            // Both reads start before waiting for exit, so a child that fills one pipe buffer
            // cannot stall while this method waits on the other.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(cts.Token);

            // The when filter tells the timeout apart from caller cancellation. If the caller's
            // token is not cancelled, the linked token must have fired from CancelAfter.
            try
            {
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timed out (not user cancellation)
                _logger.LogWarning("Command timed out after {Timeout}ms: {FileName}",
                    timeoutMs, psi.FileName);

                // Killing the whole tree also ends processes started by cmd.exe or bash, not just
                // the shell itself.
                try { process.Kill(entireProcessTree: true); } catch { /* Already exited */ }

                // A timeout yields exit code -1, a fixed error text in place of stderr, and
                // TimedOut true. Stdout is only included if it finishes quickly.
                var timedOutStdout = await TryGetOutput(stdoutTask);
                return new ShellResult(-1, timedOutStdout, "Command timed out", true);
            }

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);

            _logger.LogDebug("Command completed with exit code {ExitCode}", process.ExitCode);

            return new ShellResult(process.ExitCode, stdout, stderr, false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaching this point, including cancellation raised by the stream reads,
            // is logged and rethrown rather than turned into a result.
            _logger.LogDebug("Command execution was cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute command: {FileName}", psi.FileName);
            // Other failures, such as Start throwing because the executable cannot be found,
            // become exit code -1 with the exception message as stderr and TimedOut false.
            return new ShellResult(-1, string.Empty, ex.Message, false);
        }
    }

    /// <summary>
    /// Waits at most 100 milliseconds for the read task. It returns the text if the task completed,
    /// and an empty string if the task is still running or faulted.
    /// </summary>
    private static async Task<string> TryGetOutput(Task<string> task)
    {
        try
        {
            if (await Task.WhenAny(task, Task.Delay(100)).ConfigureAwait(false) == task)
                return await task.ConfigureAwait(false);
        }
        catch { /* Ignore aggregate exceptions from timeout */ }
        return string.Empty;
    }
}
