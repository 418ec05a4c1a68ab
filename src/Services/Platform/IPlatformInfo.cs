namespace Perceptron.Services.Platform;

/// <summary>
/// Provides platform-specific information about the current operating system and runtime.
/// Use this instead of checking OperatingSystem.IsWindows() directly to enable testing
/// and reduce direct P/Invoke dependencies.
/// </summary>
public interface IPlatformInfo
{
    /// <summary>
    /// Gets the OS description string (e.g., "Windows 11", "macOS 14.0", "Ubuntu 22.04").
    /// </summary>
    string OSName { get; }

    /// <summary>
    /// Gets the CPU architecture (e.g., "x64", "ARM64", "x86").
    /// </summary>
    string Architecture { get; }

    /// <summary>
    /// Gets the runtime identifier for self-contained deployment (e.g., "win-x64", "osx-arm64", "linux-x64").
    /// </summary>
    string RuntimeIdentifier { get; }

    /// <summary>
    /// Gets whether the current OS is Windows.
    /// </summary>
    bool IsWindows { get; }

    /// <summary>
    /// Gets whether the current OS is macOS.
    /// </summary>
    bool IsMacOS { get; }

    /// <summary>
    /// Gets whether the current OS is Linux.
    /// </summary>
    bool IsLinux { get; }

    /// <summary>
    /// Gets the platform-specific log directory.
    /// </summary>
    string LogDirectory { get; }

    /// <summary>
    /// Gets the platform-specific application data directory for the database and settings.
    /// </summary>
    string AppDataDirectory { get; }

    /// <summary>
    /// Gets platform diagnostics info for bug reports.
    /// </summary>
    string GetDiagnosticsSummary();
}
