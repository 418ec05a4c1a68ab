/*
 * Backs the application footer: scan and device status text, the version label, a limited-scan
 * badge, and an update banner whose state moves from available to downloading to either restart or
 * an error. Calling SetUpdateAvailable shows the banner. DownloadUpdateAsync then downloads
 * through IUpdateService, pushes progress onto the UI thread, and tries to apply the update and
 * restart. Failures become HasDownloadError plus a message. The Show* properties are computed from
 * the flags and refreshed through NotifyPropertyChangedFor. Elevation and opening settings are
 * handed to callbacks that the owner assigns.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Update;
using Perceptron.Views;

namespace Perceptron.ViewModels;

public partial class FooterViewModel : ViewModelBase
{
    /// <summary>
    /// Both stay null when the parameterless constructor is used, and every use below is
    /// null-conditional or null-checked, so the view model still works without them.
    /// </summary>
    private readonly ILogger<FooterViewModel>? _logger;
    private readonly IUpdateService? _updateService;

    [ObservableProperty]
    private string _statusText = "Ready to scan";

    [ObservableProperty]
    private string _deviceStatusText = "0 online, 0 offline";

    [ObservableProperty]
    private string _versionText;

    [ObservableProperty]
    private bool _isEnriching;

    // Update notification properties
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateNotification))]
    [NotifyPropertyChangedFor(nameof(UpdateNotificationText))]
    private bool _isUpdateAvailable;

    /// <summary>
    /// SetUpdateAvailable assigns this before IsUpdateAvailable, so the UpdateNotificationText
    /// change raised by IsUpdateAvailable reads the new version.
    /// </summary>
    [ObservableProperty]
    private string _availableVersion = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateNotification))]
    private bool _updateNotificationDismissed;

    /// <summary>
    /// Changing this flag refreshes three computed properties, because it hides the banner and the
    /// error while it switches the progress view on and off.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateNotification))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadProgress))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadError))]
    private bool _isDownloadingUpdate;

    [ObservableProperty]
    private int _downloadProgressPercent;

    [ObservableProperty]
    private string _downloadStatusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateNotification))]
    private bool _isUpdateReadyToInstall;

    [ObservableProperty]
    private string _downloadErrorText = "";

    /// <summary>
    /// The banner stays hidden while this flag is set, so an error replaces the banner until it is
    /// dismissed or retried.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateNotification))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadError))]
    private bool _hasDownloadError;

    /// <summary>
    /// All five conditions must hold. For example, available=true with dismissed=false,
    /// downloading=false, ready=false and error=false gives true. Starting a download flips
    /// downloading to true and hides the banner.
    /// </summary>
    public bool ShowUpdateNotification =>
        IsUpdateAvailable &&
        !UpdateNotificationDismissed &&
        !IsDownloadingUpdate &&
        !IsUpdateReadyToInstall &&
        !HasDownloadError;

    public string UpdateNotificationText => $"Update available: {AvailableVersion}";

    public bool ShowDownloadProgress => IsDownloadingUpdate;

    /// <summary>
    /// During a retry, HasDownloadError may still be set, but the old error stays hidden while the
    /// new download runs.
    /// </summary>
    public bool ShowDownloadError => HasDownloadError && !IsDownloadingUpdate;

    // Limited scan mode properties
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLimitedScanMode))]
    private bool _isLimitedScanMode;

    [ObservableProperty]
    private string _limitedScanModeReason = "";

    public bool ShowLimitedScanMode => IsLimitedScanMode;

    /// <summary>
    /// Callback to request UAC elevation.
    /// </summary>
    public Func<Task>? RequestElevationCallback { get; set; }

    /// <summary>
    /// Callback to open the settings panel.
    /// </summary>
    public Action? OpenSettingsCallback { get; set; }

    public FooterViewModel()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        _versionText = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v0.1.0";
    }

    /// <summary>
    /// Chains to this() so the version label is also set when services are injected.
    /// </summary>
    public FooterViewModel(ILogger<FooterViewModel> logger, IUpdateService? updateService = null) : this()
    {
        _logger = logger;
        _updateService = updateService;
    }

    /// <summary>
    /// Clearing the error as well keeps ShowDownloadError false after the user dismisses.
    /// </summary>
    [RelayCommand]
    private void DismissUpdate()
    {
        UpdateNotificationDismissed = true;
        HasDownloadError = false;
        DownloadErrorText = "";
        _logger?.LogDebug("Update notification dismissed by user");
    }

    [RelayCommand]
    private void OpenUpdateSettings()
    {
        _logger?.LogDebug("Opening settings panel for update");
        OpenSettingsCallback?.Invoke();
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        // Without a service the command does nothing and no state changes, so the banner stays as
        // it was.
        if (_updateService == null)
        {
            _logger?.LogWarning("Update service not available");
            return;
        }

        _logger?.LogInformation("Starting download for version {Version}", AvailableVersion);

        // Clear any previous error
        HasDownloadError = false;
        // Setting IsDownloadingUpdate only after the error is cleared means the progress view
        // appears with no stale error text.
        DownloadErrorText = "";
        IsDownloadingUpdate = true;
        DownloadProgressPercent = 0;
        DownloadStatusText = "Starting download...";

        try
        {
            // Each progress report is posted to the UI thread because the bound properties must
            // change there.
            var progress = new Progress<DownloadProgress>(p =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    DownloadProgressPercent = p.PercentComplete;
                    DownloadStatusText = p.Status;
                });
            });

            // Because of ConfigureAwait(false), the rest of this method may run off the UI thread,
            // so every later state change goes through Dispatcher.UIThread.
            await _updateService.DownloadUpdateAsync(progress).ConfigureAwait(false);

            _logger?.LogInformation("Download complete, applying update and restarting...");

            // Apply update triggers Velopack's restart - need to handle gracefully
            try
            {
                // If this returns without throwing, IsDownloadingUpdate is left true and the
                // progress view stays visible.
                _updateService?.ApplyUpdateAndRestart();
            }
            catch (InvalidOperationException ex)
            {
                // This case gets a fixed message pointing to a manual install, while other
                // exceptions pass their own message through.
                _logger?.LogWarning(ex, "Cannot apply update - app not installed via Velopack");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsDownloadingUpdate = false;
                    HasDownloadError = true;
                    DownloadErrorText = "Auto-install not available. Please download the installer from GitHub.";
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to apply update");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsDownloadingUpdate = false;
                    HasDownloadError = true;
                    DownloadErrorText = $"Failed to apply update: {ex.Message}";
                });
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel sets no error. If the banner was not dismissed, ShowUpdateNotification
            // becomes true again and the user can restart the download.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsDownloadingUpdate = false;
                DownloadStatusText = "";
                _logger?.LogInformation("Download cancelled");
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsDownloadingUpdate = false;
                HasDownloadError = true;
                // The exception is only logged, and the user sees a generic message.
                DownloadErrorText = "Download failed. Please try again.";
                _logger?.LogError(ex, "Download failed");
            });
        }
    }

    [RelayCommand]
    private void CancelDownload()
    {
        // If the service ends the running download with OperationCanceledException,
        // DownloadUpdateAsync resets its state without flagging an error.
        _updateService?.CancelDownload();
        _logger?.LogDebug("Download cancel requested");
    }

    [RelayCommand]
    private void RetryDownload()
    {
        // This guard stops a second concurrent download from sharing the same progress and error
        // properties.
        if (IsDownloadingUpdate)
        {
            _logger?.LogDebug("Retry ignored - download already in progress");
            return;
        }

        // Clear error state and retry download
        HasDownloadError = false;
        DownloadErrorText = "";
        // The task is discarded, and DownloadUpdateAsync's own catch blocks turn download failures
        // into error state.
        _ = DownloadUpdateAsync();
    }

    [RelayCommand]
    private void DismissError()
    {
        HasDownloadError = false;
        DownloadErrorText = "";
    }

    [RelayCommand]
    private async Task RequestElevationAsync()
    {
        _logger?.LogDebug("Elevation requested from footer badge");
        if (RequestElevationCallback != null)
        {
            // The command stays running until the callback's task completes.
            await RequestElevationCallback();
        }
        else
        {
            _logger?.LogWarning("Elevation callback not configured");
        }
    }

    /// <summary>
    /// Unlike the download path, this sets bound properties directly rather than through the
    /// dispatcher.
    /// </summary>
    public void ApplyUpdateAndRestart()
    {
        try
        {
            _updateService?.ApplyUpdateAndRestart();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply update and restart");
            HasDownloadError = true;
            DownloadErrorText = "Failed to apply update. Please try again.";
            // With ready cleared and the error set, the banner stays hidden and ShowDownloadError
            // shows the message.
            IsUpdateReadyToInstall = false;
        }
    }

    /// <summary>
    /// Applies the update when the application exits.
    /// </summary>
    public void ApplyUpdateOnExit()
    {
        try
        {
            _updateService?.ApplyUpdateOnExit();
            // Both flags are cleared only after scheduling succeeds, which hides the banner for
            // the rest of the session.
            IsUpdateReadyToInstall = false;
            IsUpdateAvailable = false;
            _logger?.LogInformation("Update will be applied on exit");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to schedule update for exit");
            HasDownloadError = true;
            DownloadErrorText = "Failed to schedule update. Please try again.";
            IsUpdateReadyToInstall = false;
        }
    }

    /// <summary>
    /// Resetting the dismissed and error flags makes a newly reported version show the banner
    /// again, even if an earlier banner was dismissed.
    /// </summary>
    public void SetUpdateAvailable(string version)
    {
        AvailableVersion = version;
        IsUpdateAvailable = true;
        UpdateNotificationDismissed = false;
        IsUpdateReadyToInstall = false;
        HasDownloadError = false;
        _logger?.LogDebug("Update notification shown for version {Version}", version);
    }

    /// <summary>
    /// DownloadErrorText is cleared too, so nothing from the old version remains when a later
    /// SetUpdateAvailable call arrives.
    /// </summary>
    public void ClearUpdateNotification()
    {
        IsUpdateAvailable = false;
        AvailableVersion = "";
        UpdateNotificationDismissed = false;
        IsUpdateReadyToInstall = false;
        HasDownloadError = false;
        DownloadErrorText = "";
    }

    private static Avalonia.Controls.Window? GetMainWindow()
    {
        // Returns null under any lifetime other than the classic desktop one, such as a
        // single-view app.
        if (Avalonia.Application.Current?.ApplicationLifetime is
            IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }

    private async Task ShowUpdateReadyDialogAsync()
    {
        var mainWindow = GetMainWindow();
        // Without a main window the method returns before ApplyUpdateOnExit, so nothing is
        // scheduled.
        if (mainWindow == null)
        {
            _logger?.LogWarning("Main window not available for update dialog");
            return;
        }

        try
        {
            // Always apply on exit - the dialog just informs the user
            ApplyUpdateOnExit();

            // Show informational dialog
            var dialog = new UpdateReadyDialog();
            // The update is already scheduled at this point, so the dialog only informs the user
            // and its result is not read.
            dialog.SetVersion(AvailableVersion);

            // ShowDialog completes when the user closes the dialog, and the log entry after it is
            // written then.
            await dialog.ShowDialog(mainWindow);

            _logger?.LogInformation("Update will be applied when application closes");
        }
        catch (InvalidOperationException ex)
        {
            _logger?.LogWarning(ex, "Cannot apply update - app not installed via Velopack");
            HasDownloadError = true;
            DownloadErrorText = "Auto-install not available. Please download the installer from GitHub.";
            IsUpdateReadyToInstall = false;
        }
    }
}
