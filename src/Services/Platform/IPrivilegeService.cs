namespace Perceptron.Services.Platform;

/// <summary>
/// Manages privilege elevation (administrator/root) in a cross-platform way.
/// </summary>
public interface IPrivilegeService
{
    /// <summary>
    /// Gets whether the current process is running with administrator/root privileges.
    /// </summary>
    bool IsRunningAsAdministrator { get; }

    /// <summary>
    /// Gets whether privilege elevation is available on this platform.
    /// On Windows, you can restart as administrator.
    /// On macOS/Linux, the app is typically run with sudo instead.
    /// </summary>
    bool CanElevate { get; }

    /// <summary>
    /// Restarts the current process with elevated privileges.
    /// On Windows, this triggers a UAC prompt.
    /// On macOS/Linux, this short-circuits when already running as root,
    /// or logs guidance when not (since sudo can't be invoked non-interactively).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if elevation succeeded and the process is restarting, false otherwise.</returns>
    Task<bool> RestartAsAdministratorAsync(CancellationToken cancellationToken = default);
}
