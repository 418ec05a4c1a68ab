namespace Perceptron.Services.Platform;

/// <summary>
/// Result of executing a shell command.
/// </summary>
public record ShellResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut
);
