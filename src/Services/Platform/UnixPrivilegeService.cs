using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Platform;

/// <summary>
/// Privilege service for Unix-like systems (macOS, Linux).
/// Checks for root privileges but does not support in-place elevation.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
public class UnixPrivilegeService : IPrivilegeService
{
    private readonly ILogger<UnixPrivilegeService> _logger;
    private readonly bool _isRoot;

    /// <summary>
    /// Initializes a new instance of the <see cref="UnixPrivilegeService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public UnixPrivilegeService(ILogger<UnixPrivilegeService> logger)
    {
        _logger = logger;
        // Checked once at construction, so later changes to the effective user are not reflected.
        _isRoot = CheckIsRoot();
        _logger.LogDebug("Unix privilege service initialized: IsRoot={IsRoot}", _isRoot);
    }

    /// <inheritdoc />
    public bool IsRunningAsAdministrator => _isRoot;

    /// <inheritdoc />
    /// <remarks>Returns false on Unix - elevation requires restarting with sudo.</remarks>
    public bool CanElevate => false;

    /// <inheritdoc />
    /// <remarks>Always returns false on Unix systems. Cannot restart with elevation.</remarks>
    public Task<bool> RestartAsAdministratorAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Elevation requested but not supported on Unix. " +
            "To run with elevated privileges, restart the application with: sudo {ExePath}",
            Environment.ProcessPath ?? "Perceptron");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Checks if the current user is root (UID 0).
    /// </summary>
    private bool CheckIsRoot()
    {
        try
        {
            // The effective UID is used, so running under sudo counts as root.
            return GetEffectiveUserId() == 0;
        }
        catch (Exception ex)
        {
            // This also covers libc failing to load or resolve geteuid, which is then treated as
            // not root.
            _logger.LogWarning(ex, "Failed to check root status, assuming not root");
            return false;
        }
    }

    /// <summary>
    /// Gets the effective user ID via libc.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern uint geteuid();

    /// <summary>
    /// Gets the effective user ID, or uint.MaxValue on unsupported platforms.
    /// </summary>
    private static uint GetEffectiveUserId()
    {
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            return geteuid();
        }

        // uint.MaxValue can never equal 0, so unsupported platforms always report not root.
        return uint.MaxValue; // Unknown
    }
}
