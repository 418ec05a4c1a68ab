/*
 * Reports whether the process belongs to the Windows Administrators role and can relaunch itself
 * through UAC. Platform and admin status are computed once in the constructor, so the properties
 * never re-check them. RestartAsAdministratorAsync starts a new copy of the current executable
 * with the runas verb. If a process comes back, it waits briefly and then ends the current
 * process. Each failure path logs and returns false rather than throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Platform;

/// <summary>
/// Privilege service for Windows operating systems.
/// Supports UAC elevation and administrator detection.
/// </summary>
public class WindowsPrivilegeService : IPrivilegeService
{
    private readonly ILogger<WindowsPrivilegeService> _logger;
    private readonly bool _isWindows;
    private readonly bool _isAdmin;
    /// <summary>
    /// Milliseconds waited after the elevated copy starts and before this instance exits.
    /// </summary>
    private const int ElevationStartupDelayMs = 100;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsPrivilegeService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public WindowsPrivilegeService(ILogger<WindowsPrivilegeService> logger)
    {
        _logger = logger;
        _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        // Cached for the object's lifetime, so a later change in privileges is not reflected.
        _isAdmin = CheckIsAdministrator();

        _logger.LogDebug("Privilege service initialized: IsWindows={IsWindows}, IsAdmin={IsAdmin}",
            _isWindows, _isAdmin);
    }

    /// <inheritdoc />
    public bool IsRunningAsAdministrator => _isAdmin;

    /// <inheritdoc />
    public bool CanElevate => _isWindows && !_isAdmin;

    /// <inheritdoc />
    public async Task<bool> RestartAsAdministratorAsync(CancellationToken cancellationToken = default)
    {
        // Each guard returns false without prompting, so callers never see a UAC dialog when
        // elevation cannot help.
        if (!_isWindows)
        {
            _logger.LogDebug("Elevation not supported on non-Windows platform");
            return false;
        }

        if (_isAdmin)
        {
            _logger.LogDebug("Already running as administrator");
            return false;
        }

        try
        {
            // Environment.ProcessPath can be null when the path cannot be determined, and without
            // it there is nothing to relaunch.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
            {
                _logger.LogError("Cannot determine executable path for elevation");
                return false;
            }

            _logger.LogInformation("Requesting elevation via UAC for: {Path}", exePath);

            // Verb is only honoured when UseShellExecute is true. No arguments are set, so the
            // elevated copy starts without this instance's command line.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas" // Triggers UAC prompt
            };

            // With shell execution, Process.Start can return null even though no exception was
            // thrown.
            var elevatedProcess = Process.Start(psi);

            if (elevatedProcess != null)
            {
                _logger.LogInformation("Elevated process started, exiting current instance");
                // Give the new process a moment to initialize before exiting
                await Task.Delay(ElevationStartupDelayMs, cancellationToken).ConfigureAwait(false);
                // Exit code 0 ends this instance so only the elevated copy keeps running.
                // Cancellation during the delay goes to the OperationCanceledException handler and
                // returns false, so this instance stays alive.
                Environment.Exit(0);
                return true;
            }

            _logger.LogWarning("Failed to start elevated process");
            return false;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User cancelled UAC prompt (ERROR_CANCELLED = 1223)
            _logger.LogInformation("User cancelled UAC elevation prompt");
            return false;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Elevation was cancelled");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart as administrator");
            return false;
        }
    }

    /// <summary>
    /// Checks if the current user has administrator privileges.
    /// </summary>
    private bool CheckIsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true; // WindowsPrivilegeService shouldn't be used on Unix
        }

        try
        {
            // Any exception from the identity query is treated as not admin, so CanElevate then
            // reports true on Windows.
            return CheckWindowsAdminStatus();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check administrator status, assuming not admin");
            return false;
        }
    }

    /// <summary>
    /// Checks if the current Windows user is in the Administrators group.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool CheckWindowsAdminStatus()
    {
        // Under UAC, a non-elevated token of an administrator account normally reports false here.
        // That is what lets such users see CanElevate as true.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
