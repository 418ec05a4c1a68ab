using Perceptron.Models;

namespace Perceptron.Services.Update;

/// <summary>
/// Service for checking and downloading application updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks for available updates.
    /// </summary>
    Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads the available update.
    /// </summary>
    Task DownloadUpdateAsync(IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels any ongoing download.
    /// </summary>
    void CancelDownload();

    /// <summary>
    /// Applies the downloaded update and restarts the application.
    /// Should be called from UI thread after download completes.
    /// </summary>
    void ApplyUpdateAndRestart();

    /// <summary>
    /// Schedules the downloaded update to be applied when the app exits.
    /// Call this when the app is closing to keep user data.
    /// </summary>
    void ApplyUpdateOnExit();

    /// <summary>
    /// Gets the latest available update information.
    /// </summary>
    UpdateInfo LatestAvailableUpdate { get; }

    /// <summary>
    /// Gets whether an update is available.
    /// </summary>
    bool IsUpdateAvailable { get; }

    /// <summary>
    /// Gets whether an update is currently being downloaded.
    /// </summary>
    bool IsDownloading { get; }

    /// <summary>
    /// Gets whether an update has been downloaded and is ready to install.
    /// </summary>
    bool IsUpdateReady { get; }

    /// <summary>
    /// Gets whether a downloaded update is ready and waiting (from previous session).
    /// </summary>
    bool HasPendingUpdate { get; }

    /// <summary>
    /// Gets the current application version.
    /// </summary>
    Version CurrentVersion { get; }

    /// <summary>
    /// Gets whether the app was installed via Velopack installer.
    /// </summary>
    bool IsInstalled { get; }
}
