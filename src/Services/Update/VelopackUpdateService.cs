/*
 * Checks for, downloads and installs application updates through a Velopack UpdateManager that
 * reads releases from a GitHub repository. The calls must come in order. CheckForUpdatesAsync
 * stores the Velopack update info, and DownloadUpdateAsync needs that stored info and sets
 * IsUpdateReady on success. ApplyUpdateAndRestart or ApplyUpdateOnExit then need both, plus an
 * installed app. If the manager cannot be built, the field stays null, and each method that uses
 * it returns null or throws InvalidOperationException. DownloadUpdateAsync, CancelDownload and
 * Dispose share the download's cancellation source.
 */
using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Velopack;
using Velopack.Sources;
using NuGet.Versioning;

namespace Perceptron.Services.Update;

/// <summary>
/// Velopack-based update service that downloads and installs updates from GitHub Releases.
/// </summary>
public class VelopackUpdateService : IUpdateService, IDisposable
{
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Raw result of the last successful check and the only thing the download and apply steps act
    /// on; it is cleared when a check reports no update.
    /// </summary>
    private Velopack.UpdateInfo? _velopackUpdateInfo;
    /// <summary>
    /// Non-null only while DownloadUpdateAsync is running; CancelDownload and Dispose cancel
    /// through it.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    private bool _disposed;

    /// <inheritdoc/>
    public Perceptron.Models.UpdateInfo? LatestAvailableUpdate { get; private set; }

    /// <inheritdoc/>
    public bool IsUpdateAvailable => LatestAvailableUpdate?.IsNewerVersion ?? false;

    /// <inheritdoc/>
    public bool IsDownloading { get; private set; }

    /// <inheritdoc/>
    public bool IsUpdateReady { get; private set; }

    /// <inheritdoc/>
    public bool HasPendingUpdate { get; private set; }

    /// <inheritdoc/>
    public Version CurrentVersion { get; }

    /// <summary>
    /// Gets whether the app is installed via Velopack or running in development mode.
    /// </summary>
    public bool IsInstalled => _updateManager?.IsInstalled ?? false;

    /// <summary>
    /// Creates a new VelopackUpdateService instance.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public VelopackUpdateService(ILogger<VelopackUpdateService> logger)
    {
        _logger = logger;
        // Falls back to 1.0.0 when the assembly carries no version, so CurrentVersion is never
        // null.
        CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

        // Initialize Velopack UpdateManager with GitHub Releases as the source
        try
        {
            var source = new GithubSource(
                repoUrl: "https://github.com/example-owner/Perceptron",
                accessToken: "YOUR_GITHUB_ACCESS_TOKEN",
                prerelease: false);

            _updateManager = new UpdateManager(source);

            _logger.LogDebug("Update manager initialized (IsInstalled={Installed})", _updateManager.IsInstalled);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize update manager - updates will be disabled");
            // The null-forgiving assignment leaves the field null on failure, and each member that
            // uses the manager checks for that first.
            _updateManager = null!;
        }
    }

    /// <inheritdoc/>
    public async Task<Perceptron.Models.UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        if (_updateManager == null)
        {
            _logger.LogDebug("Update manager not available - skipping update check");
            return null;
        }

        try
        {
            _logger.LogDebug("Checking for updates (current version: {Version})...", CurrentVersion);

            // Check for updates (5 second timeout)
            var updateInfo = await _updateManager.CheckForUpdatesAsync()
                .WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
                .ConfigureAwait(false);

            // A null result means the feed has no newer release; both cached values are cleared,
            // so a later download or apply call is refused.
            if (updateInfo == null)
            {
                _logger.LogDebug("No updates available - current version is up to date");
                LatestAvailableUpdate = null;
                _velopackUpdateInfo = null;
                return null;
            }

            // Store the Velopack update info for later download/apply
            _velopackUpdateInfo = updateInfo;

            // Convert to our UpdateInfo model
            var availableVersion = updateInfo.TargetFullRelease.Version;
            // Only major, minor and patch are kept, dropping any prerelease or metadata label; for
            // example, 2.3.1-beta becomes Version 2.3.1.
            var versionObj = new Version(
                availableVersion.Major,
                availableVersion.Minor,
                availableVersion.Patch);

            LatestAvailableUpdate = new Perceptron.Models.UpdateInfo(
                CurrentVersion: CurrentVersion,
                AvailableVersion: versionObj,
                ReleaseNotesUrl: null,
                DownloadUrl: updateInfo.TargetFullRelease.FileName,
                FileSize: updateInfo.TargetFullRelease.Size);

            // A new check resets the ready and pending flags, so a download finished for an
            // earlier result must be repeated before applying.
            IsUpdateReady = false;
            HasPendingUpdate = false;

            _logger.LogInformation("Update available: {Current} -> {Available}",
                CurrentVersion, versionObj);

            return LatestAvailableUpdate;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Update check cancelled or timed out");
            return null;
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning("Update check failed - network error: {Message}", httpEx.Message);
            return null;
        }
        catch (Velopack.Exceptions.NotInstalledException)
        {
            _logger.LogDebug("App not installed via Velopack - auto-updates disabled");
            return null;
        }
        catch (Exception ex)
        {
            // A timeout from WaitAsync arrives here as TimeoutException, along with any other
            // unexpected failure; all are logged and reported as no update.
            _logger.LogWarning(ex, "Update check failed");
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task DownloadUpdateAsync(
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (_updateManager == null || _velopackUpdateInfo == null)
        {
            _logger.LogWarning("Cannot download update - no update available or manager not initialized");
            throw new InvalidOperationException("No update available to download");
        }

        // A second call while one is running returns at once, without waiting for the first to
        // finish.
        if (IsDownloading)
        {
            _logger.LogDebug("Download already in progress");
            return;
        }

        IsDownloading = true;
        IsUpdateReady = false;

        // Create linked cancellation token so user can cancel download
        _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            _logger.LogInformation("Starting update download...");

            var totalSize = _velopackUpdateInfo.TargetFullRelease.Size;

            // Download with progress reporting
            await _updateManager.DownloadUpdatesAsync(
                _velopackUpdateInfo,
                percentComplete =>
                {
                    // Bytes are estimated from the release size and the reported percentage; for
                    // example, 40 percent of 50,000,000 bytes gives 20,000,000.
                    var bytesDownloaded = (long)(totalSize * percentComplete / 100.0);
                    var progressReport = new DownloadProgress(
                        PercentComplete: percentComplete,
                        BytesDownloaded: bytesDownloaded,
                        TotalBytes: totalSize,
                        Status: percentComplete < 100 ? "Downloading..." : "Verifying...");

                    progress?.Report(progressReport);
                },
                _downloadCts.Token).ConfigureAwait(false);

            // Set only after DownloadUpdatesAsync returns without throwing; it gates both apply
            // methods.
            IsUpdateReady = true;

            _logger.LogInformation("Update download complete - ready to install");
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Update download cancelled by user");
            // Rethrown so the caller can tell a cancel from success; IsUpdateReady stays false.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update download failed");
            throw;
        }
        finally
        {
            // Runs on success, failure and cancel, so a later call can start a new download and
            // CancelDownload has nothing to cancel.
            IsDownloading = false;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Cancels the current update download.
    /// </summary>
    public void CancelDownload()
    {
        // Does nothing when no download is running or it is already cancelled.
        if (_downloadCts != null && !_downloadCts.IsCancellationRequested)
        {
            _logger.LogDebug("Cancelling update download...");
            _downloadCts.Cancel();
        }
    }

    /// <inheritdoc/>
    public void ApplyUpdateAndRestart()
    {
        if (_updateManager == null || _velopackUpdateInfo == null || !IsUpdateReady)
        {
            _logger.LogWarning("Cannot apply update - no update ready");
            throw new InvalidOperationException("No update is ready to apply. Please download an update first.");
        }

        // IsInstalled is also false when the manager failed to build, though the previous check
        // already rejects that case.
        if (!IsInstalled)
        {
            _logger.LogWarning("Cannot apply update - app not installed via Velopack");
            throw new InvalidOperationException("Updates can only be applied when the app is installed via the Perceptron installer. Please download and run the installer from GitHub Releases.");
        }

        _logger.LogInformation("Applying update and restarting application...");

        // Velopack exits this process while applying, so code after this call is not expected to
        // run on success.
        try
        {
            // This will restart the app and launch the new version
            _updateManager.ApplyUpdatesAndRestart(_velopackUpdateInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update and restart");
            throw;
        }
    }

    /// <inheritdoc/>
    public void ApplyUpdateOnExit()
    {
        // Same preconditions as ApplyUpdateAndRestart, but this method throws without logging.
        if (_updateManager == null || _velopackUpdateInfo == null || !IsUpdateReady)
        {
            throw new InvalidOperationException("No update is ready to apply. Please download an update first.");
        }

        if (!IsInstalled)
        {
            throw new InvalidOperationException("Updates can only be applied when the app is installed via the Perceptron installer. Please download and run the installer from GitHub Releases.");
        }

        // Spawn detached updater, return immediately to caller
        _updateManager.WaitExitThenApplyUpdates(_velopackUpdateInfo, false, true);
        // Records that the updater will install the release once this process exits; a later
        // CheckForUpdatesAsync that finds an update clears this flag again.
        HasPendingUpdate = true;

        _logger.LogInformation("Update scheduled for exit");
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Repeat calls return at once; only the download cancellation source is released here.
        if (_disposed) return;

        _disposed = true;

        // Cancel any pending download
        if (_downloadCts != null)
        {
            // A running download is cancelled before its source is disposed and the field cleared.
            if (!_downloadCts.IsCancellationRequested)
            {
                _downloadCts.Cancel();
            }
            _downloadCts.Dispose();
            _downloadCts = null;
        }

        GC.SuppressFinalize(this);
    }
}
