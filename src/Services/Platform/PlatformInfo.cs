using System.Runtime.InteropServices;
using System.Text;

namespace Perceptron.Services.Platform;

/// <summary>
/// Provides information about the current platform and runtime environment.
/// Includes caching of platform-specific directories for performance.
/// </summary>
public class PlatformInfo : IPlatformInfo
{
    /// <summary>
    /// Lazy's default thread-safe mode computes each path once, on first access, even if several
    /// threads read it at the same moment.
    /// </summary>
    private readonly Lazy<string> _logDirectory;
    private readonly Lazy<string> _appDataDirectory;

    public PlatformInfo()
    {
        _logDirectory = new Lazy<string>(GetPlatformLogDirectory);
        _appDataDirectory = new Lazy<string>(GetPlatformAppDataDirectory);
    }

    /// <summary>
    /// Human-readable OS name.
    /// </summary>
    public string OSName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "Windows"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "macOS"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? "Linux"
                : "Unknown";

    /// <summary>
    /// Process architecture (X64, Arm64, X86, etc.).
    /// </summary>
    public string Architecture => RuntimeInformation.ProcessArchitecture.ToString();

    /// <summary>
    /// Runtime identifier (win-x64, osx-arm64, linux-x64, etc.).
    /// </summary>
    public string RuntimeIdentifier => RuntimeInformation.RuntimeIdentifier;

    /// <summary>
    /// Whether running on Windows.
    /// </summary>
    public bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Whether running on macOS.
    /// </summary>
    public bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Whether running on Linux.
    /// </summary>
    public bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    /// <summary>
    /// Platform-appropriate log directory.
    /// Cached for performance.
    /// - Windows: %LocalAppData%\Perceptron\logs
    /// - macOS: ~/Library/Logs/Perceptron
    /// - Linux: ~/.local/share/Perceptron/logs
    /// </summary>
    public string LogDirectory => _logDirectory.Value;

    /// <summary>
    /// Platform-appropriate app data directory.
    /// Cached for performance.
    /// - Windows: %AppData%\Perceptron
    /// - macOS: ~/Library/Application Support/Perceptron
    /// - Linux: ~/.config/Perceptron
    /// </summary>
    public string AppDataDirectory => _appDataDirectory.Value;

    /// <summary>
    /// Gets a diagnostic summary string for logging and debugging.
    /// </summary>
    public string GetDiagnosticsSummary()
    {
        // Reading LogDirectory and AppDataDirectory here forces the lazy values if nothing has
        // read them yet.
        var sb = new StringBuilder();
        sb.AppendLine("=== Perceptron Diagnostics ===");
        sb.AppendLine($"OS: {OSName}");
        sb.AppendLine($"Architecture: {Architecture}");
        sb.AppendLine($"Runtime ID: {RuntimeIdentifier}");
        sb.AppendLine($".NET Version: {Environment.Version}");
        sb.AppendLine($"App Version: {GetAppVersion()}");
        sb.AppendLine($"Log Directory: {LogDirectory}");
        sb.AppendLine($"App Data: {AppDataDirectory}");
        sb.AppendLine($"Machine Name: {Environment.MachineName}");
        sb.AppendLine($"User: {Environment.UserName}");
        sb.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"64-bit Process: {Environment.Is64BitProcess}");

        return sb.ToString();
    }

    /// <summary>
    /// Both lookups use GetFolderPath. If a special folder is unavailable, it returns an empty
    /// string, so the result is a relative path. Nothing here creates the directory.
    /// </summary>
    private static string GetPlatformLogDirectory()
    {
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Logs", "Perceptron");
        }

        // Windows and Linux share this branch. Only macOS gets its own path above.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Perceptron", "logs");
    }

    private static string GetPlatformAppDataDirectory()
    {
        // ApplicationData is used as-is on every platform, with no macOS special case.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Perceptron"
        );
    }

    /// <summary>
    /// GetExecutingAssembly is the assembly holding this class, not the entry application. A
    /// missing version becomes "Unknown".
    /// </summary>
    private static string GetAppVersion()
    {
        return System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString() ?? "Unknown";
    }
}
