using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Data;
using Perceptron.Services.Discovery;
using Perceptron.Services.Documentation;
using Perceptron.Services.Export;
using Perceptron.Services.OvrC;
using Perceptron.Services.Platform;
using Perceptron.Views;

namespace Perceptron.ViewModels;

/// <summary>
/// ViewModel for the toolbar component with network scanning controls.
/// </summary>
public partial class ToolbarViewModel : ViewModelBase, IDisposable
{
    private readonly INetworkInterfaceService _interfaceService;
    private readonly INetworkScanner _networkScanner;
    private readonly IDeviceRepository _deviceRepository;
    private readonly ICsvExportService _csvExportService;
    private readonly IPrivilegeService? _privilegeService;
    private readonly IOvrCIntegrationManager? _ovrcManager;
    private readonly IDocumentationIntegrationManager? _documentationManager;
    private readonly ILogger<ToolbarViewModel> _logger;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _searchDebounceCts;
    private bool _isShowingClearDialog;
    private bool _isExporting;
    /// <summary>
    /// 0 means no elevation dialog is open and 1 means one is. It is an int because
    /// Interlocked.CompareExchange works on int, not bool.
    /// </summary>
    private int _isShowingElevationDialog; // Interlocked guard to prevent duplicate dialogs
    private const int SearchDebounceMs = 150;

    /// <summary>
    /// Last folder used for export, remembered for subsequent exports.
    /// </summary>
    private static string? _lastExportFolder;

    /// <summary>
    /// Gets the main application window for dialog parenting.
    /// </summary>
    private static Window? GetMainWindow()
    {
        // Returns null outside a classic desktop lifetime or before MainWindow is set. Every
        // caller logs and backs out in that case.
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    /// <summary>
    /// Callback to display settings in the slide-out panel.
    /// Set by MainWindowViewModel after construction.
    /// </summary>
    public Action? ShowSettingsInPanel { get; set; }

    /// <summary>
    /// Gets the tooltip text for the OvrC status icon based on connection state.
    /// </summary>
    public string OvrCStatusTooltip => IsOvrCConnected ? "OvrC: Connected" : "OvrC: Not connected";

    /// <summary>
    /// Gets the tooltip text for the Google Sheets status icon based on connection state.
    /// </summary>
    public string GoogleStatusTooltip => IsGoogleConnected ? "Google Sheets: Connected" : "Google Sheets: Not connected";

    /// <summary>
    /// Event raised when search should be filtered after debounce delay.
    /// </summary>
    public event Action<string>? SearchRequested;

    /// <summary>
    /// Computed property indicating whether interfaces are available.
    /// </summary>
    public bool HasInterfaces => NetworkInterfaces.Count > 0;

    /// <summary>
    /// Computed property indicating whether there is no network interface data to display.
    /// Used to show "No Data Found" message when the application wasn't able to gather any
    /// network interface information. Returns true when collection is empty and not loading.
    /// </summary>
    public bool HasNoInterfaces => NetworkInterfaces.Count == 0 && !IsLoading;

    /// <summary>
    /// Computed property indicating whether there are devices to export.
    /// </summary>
    public bool HasExistingDevices => DiscoveredDevices.Count > 0;

    /// <summary>
    /// Computed property indicating whether the search box has content.
    /// Used to control visibility of the inline clear (X) button in the search box.
    /// </summary>
    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

    /// <summary>
    /// Gets the list of available network interfaces.
    /// </summary>
    public ObservableCollection<NetworkInterfaceInfo> NetworkInterfaces { get; } = [];


    /// <summary>
    /// Gets the list of discovered devices.
    /// </summary>
    public ObservableCollection<DiscoveredDevice> DiscoveredDevices { get; } = [];

    // MARK: Observable Notification Properties

    /// <summary>
    /// Gets or sets the current scan range text.
    /// </summary>
    [ObservableProperty]
    private string _scanRangeText = "---.---.---.---/--";

    /// <summary>
    /// Gets or sets whether the interface selector dropdown is enabled.
    /// Disabled while scanning to prevent changing interface during active scan.
    /// </summary>
    [ObservableProperty]
    private bool _isInterfaceSelectorEnabled = true;

    /// <summary>
    /// Gets or sets whether the scan button is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _isScanEnabled;

    /// <summary>
    /// Gets or sets whether export functionality is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _isExportEnabled;

    /// <summary>
    /// Gets or sets whether the progress bar is visible.
    /// </summary>
    [ObservableProperty]
    private bool _isProgressVisible;

    /// <summary>
    /// Gets or sets the current scan progress value (0-100).
    /// </summary>
    [ObservableProperty]
    private double _progressValue;

    /// <summary>
    /// Gets or sets the device count text.
    /// </summary>
    [ObservableProperty]
    private string _deviceCountText = "0 devices";

    /// <summary>
    /// Gets or sets the selected network interface.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private NetworkInterfaceInfo? _selectedInterface;

    /// <summary>
    /// Gets or sets whether the interface is loading.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _isLoading = true;


    /// <summary>
    /// Gets or sets whether the large subnet warning should be displayed.
    /// </summary>
    [ObservableProperty]
    private bool _isLargeSubnetWarningVisible;

    /// <summary>
    /// Gets or sets the large subnet warning message text.
    /// </summary>
    [ObservableProperty]
    private string _largeSubnetWarningText = string.Empty;

    /// <summary>
    /// Gets or sets whether a scan is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool _isScanning;

    /// <summary>
    /// Gets or sets the scan button text.
    /// Shows "Scan" when idle, "Stop" when scanning is active.
    /// </summary>
    [ObservableProperty]
    private string _scanButtonText = "Scan";

    /// <summary>
    /// Gets or sets the scan status text shown in the progress area.
    /// Shows "Scanning..." while active, then final count.
    /// </summary>
    [ObservableProperty]
    private string _scanStatusText = "Ready to scan";

    /// <summary>
    /// Gets or sets whether we're refreshing while existing devices are displayed.
    /// </summary>
    [ObservableProperty]
    private bool _isRefreshing;

    /// <summary>
    /// Gets or sets whether the application is running in limited scan mode.
    /// When true, some scan types are disabled due to lack of admin privileges.
    /// </summary>
    [ObservableProperty]
    private bool _isLimitedScanMode;

    /// <summary>
    /// Gets or sets the reason for limited scan mode (for tooltip display).
    /// </summary>
    [ObservableProperty]
    private string _limitedScanModeReason = "";

    /// <summary>
    /// Tracks whether the user has chosen to suppress elevation prompts for this session.
    /// </summary>
    private bool _suppressElevationPrompt;

    /// <summary>
    /// Gets or sets whether OvrC service is authenticated (tokens valid).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OvrCStatusTooltip))]
    private bool _isOvrCConnected;

    /// <summary>
    /// Gets or sets whether OvrC integration is enabled in settings.
    /// </summary>
    [ObservableProperty]
    private bool _isOvrCEnabled;

    /// <summary>
    /// Gets or sets whether Google Sheets is connected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GoogleStatusTooltip))]
    private bool _isGoogleConnected;

    /// <summary>
    /// Gets or sets whether Google Sheets integration is enabled in settings.
    /// </summary>
    [ObservableProperty]
    private bool _isGoogleEnabled;

    // MARK: Search Properties

    /// <summary>
    /// Gets or sets the search text for filtering devices.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchText))]
    private string _searchText = "";

    /// <summary>
    /// Gets or sets the number of devices matching the current search filter.
    /// </summary>
    [ObservableProperty]
    private int _matchCount;

    /// <summary>
    /// Event raised when limited scan mode changes.
    /// </summary>
    public event Action<bool>? OnLimitedScanModeChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="ToolbarViewModel"/> class.
    /// </summary>
    /// <param name="interfaceService">The network interface service.</param>
    /// <param name="networkScanner">The network scanner service.</param>
    /// <param name="deviceRepository">The device repository.</param>
    /// <param name="csvExportService">The CSV export service.</param>
    /// <param name="privilegeService">The privilege service for platform-specific privilege handling.</param>
    /// <param name="ovrcManager">The OvrC integration manager for device enrichment.</param>
    /// <param name="documentationManager">The documentation integration manager for Google Sheets.</param>
    /// <param name="logger">The logger.</param>
    public ToolbarViewModel(
        INetworkInterfaceService interfaceService,
        INetworkScanner networkScanner,
        IDeviceRepository deviceRepository,
        ICsvExportService csvExportService,
        ILogger<ToolbarViewModel> logger,
        IPrivilegeService? privilegeService = null,
        IOvrCIntegrationManager? ovrcManager = null,
        IDocumentationIntegrationManager? documentationManager = null)
    {
        _interfaceService = interfaceService;
        _networkScanner = networkScanner;
        _deviceRepository = deviceRepository;
        _csvExportService = csvExportService;
        _privilegeService = privilegeService;
        _ovrcManager = ovrcManager;
        _documentationManager = documentationManager;
        _logger = logger;

        _networkScanner.DeviceDiscovered += OnDeviceDiscovered;

        // Initialize OvrC status
        if (_ovrcManager != null)
        {
            // These are one-time snapshots. The OvrC events below keep IsOvrCConnected current,
            // while IsOvrCEnabled changes only through RefreshOvrCStatus.
            IsOvrCEnabled = _ovrcManager.Settings.IsEnabled;
            IsOvrCConnected = _ovrcManager.IsConnected;

            // Subscribe to connection state changes
            _ovrcManager.OnConnected += OnOvrCConnected;
            _ovrcManager.OnDisconnected += OnOvrCDisconnected;
        }

        // Initialize Google status
        if (_documentationManager != null)
        {
            // Google status has no change events here, so it changes only through
            // RefreshGoogleStatus.
            IsGoogleEnabled = _documentationManager.IsEnabled;
            IsGoogleConnected = _documentationManager.IsAuthenticated;
        }

        // Both loads are fire-and-forget and may finish in either order. Each catches and logs its
        // own exceptions, so none escape unobserved.
        _ = LoadInterfacesAsync();
        _ = LoadPersistedDevicesAsync();
    }

    /// <summary>
    /// Loads available network interfaces and selects the preferred one.
    /// </summary>
    public async Task LoadInterfacesAsync()
    {
        // While IsLoading is true, CanScan is false and HasNoInterfaces stays false, so the "No
        // Data Found" message is not shown during the load.
        IsLoading = true;
        IsInterfaceSelectorEnabled = false;

        try
        {
            // Run on background thread to avoid blocking UI
            var interfaces = await _interfaceService.GetNetworkInterfacesAsync().ConfigureAwait(false);
            var interfaceList = interfaces.ToList();

            var preferred = await _interfaceService.GetPreferredInterfaceAsync().ConfigureAwait(false);

            // Marshal UI updates to the UI thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                NetworkInterfaces.Clear();
                foreach (var iface in interfaceList)
                {
                    NetworkInterfaces.Add(iface);
                }

                // HasInterfaces and HasNoInterfaces are computed from the collection and raise no
                // notifications of their own, so they are announced here after the rebuild.
                OnPropertyChanged(nameof(HasInterfaces));
                OnPropertyChanged(nameof(HasNoInterfaces));

                // The preferred interface is matched by Id against the new list, with the first
                // entry as fallback. When the list is empty, SelectedInterface keeps whatever it
                // held before.
                if (preferred != null)
                {
                    var selected = NetworkInterfaces.FirstOrDefault(ni => ni.Id == preferred.Id);
                    if (selected != null)
                    {
                        SelectedInterface = selected;
                    }
                    else if (NetworkInterfaces.Count > 0)
                    {
                        SelectedInterface = NetworkInterfaces[0];
                    }
                }
                else if (NetworkInterfaces.Count > 0)
                {
                    SelectedInterface = NetworkInterfaces[0];
                }

                IsInterfaceSelectorEnabled = HasInterfaces;
                // IsLoading is cleared last, after the selection is set, so the ScanCommand
                // re-evaluation sees the new selection.
                IsLoading = false;
            });

            _logger.LogDebug("Loaded {Count} network interfaces", interfaceList.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load network interfaces");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // On failure only the loading flags change. The interface list keeps its previous
                // contents, and IsInterfaceSelectorEnabled stays false from the start of the load.
                IsLoading = false;
                OnPropertyChanged(nameof(HasNoInterfaces));
            });
        }
    }

    /// <summary>
    /// Refreshes the network interfaces list (re-detects available interfaces).
    /// </summary>
    [RelayCommand]
    public async Task RefreshInterfacesAsync()
    {
        _logger.LogInformation("Refreshing network interfaces...");
        // The cached OvrC search origin is cleared before interfaces are re-detected. Without OvrC
        // this line does nothing.
        _ovrcManager?.Devices.ClearCachedSearchOrigin();
        await LoadInterfacesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Updates the scan range and large subnet warning when the selected interface changes.
    /// </summary>
    partial void OnSelectedInterfaceChanged(NetworkInterfaceInfo? value)
    {
        if (value != null)
        {
            ScanRangeText = value.SubnetCidr;
            // Tied to IsScanning so that a selection change during a scan cannot enable a second
            // start.
            IsScanEnabled = !IsScanning;

            if (value.IsLargeSubnet)
            {
                IsLargeSubnetWarningVisible = true;
                // N0 inserts culture-specific thousands separators, so 65534 hosts shows as
                // "65,534" under en-US.
                LargeSubnetWarningText = $"Large subnet ({value.HostCount:N0} hosts): scan may take longer";
            }
            else
            {
                IsLargeSubnetWarningVisible = false;
                LargeSubnetWarningText = string.Empty;
            }
        }
        else
        {
            ScanRangeText = "---.---.---.---/--";
            IsScanEnabled = false;
            IsLargeSubnetWarningVisible = false;
            LargeSubnetWarningText = string.Empty;
        }
    }

    // MARK: Search Methods

    /// <summary>
    /// Restarts the search debounce whenever the search text changes.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // Each keystroke cancels the pending delay. Typing "abc" within 150 ms raises
        // SearchRequested once, with "abc", 150 ms after the last key.
        _searchDebounceCts?.Cancel();
        _searchDebounceCts = new CancellationTokenSource();
        _ = DebounceSearchAsync(value, _searchDebounceCts.Token);
    }

    /// <summary>
    /// Debounces search input and raises SearchRequested event.
    /// </summary>
    /// <param name="query">Search query.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task DebounceSearchAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // The delay resumes off the UI thread. The event is raised through the dispatcher so
            // subscribers can touch bound state.
            await Task.Delay(SearchDebounceMs, cancellationToken).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // An empty query is raised as well, for example after ClearSearch.
                SearchRequested?.Invoke(query);
            });
        }
        catch (OperationCanceledException)
        {
            // Expected when search text changes
        }
    }

    /// <summary>
    /// Clears the search text.
    /// </summary>
    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = "";
    }

    // MARK: Scan Command Methods

    private bool CanScan => IsScanning || (SelectedInterface != null && !IsLoading);

    /// <summary>
    /// AllowConcurrentExecutions lets a second click reach this method while the first scan is
    /// still awaiting. Without it the command would report CanExecute false during the scan and the
    /// Stop button would do nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScan), AllowConcurrentExecutions = true)]
    private async Task ScanAsync()
    {
        // A click during a scan only cancels the token and returns at once. The first invocation's
        // finally block resets the button, progress and selector state once the scanner observes
        // cancellation.
        if (IsScanning)
        {
            // Stop scan - immediate UI feedback
            _logger.LogInformation("Stop button clicked, cancelling scan...");
            ScanButtonText = "Stopping...";
            ScanStatusText = "Stopping scan...";
            _scanCts?.Cancel();
            return;
        }

        if (SelectedInterface == null)
        {
            return;
        }

        // Set refresh mode if we have existing devices
        IsRefreshing = HasExistingDevices;

        _scanCts = new CancellationTokenSource();
        IsScanning = true;
        ScanButtonText = "Stop";
        IsProgressVisible = true;
        ProgressValue = 0;
        IsInterfaceSelectorEnabled = false;
        ScanStatusText = IsRefreshing ? "Refreshing..." : "Scanning...";

        // Clear devices if not refreshing
        if (!IsRefreshing)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DiscoveredDevices.Clear();
            });
        }

        try
        {
            var progress = new Progress<ScanProgress>(OnScanProgress);
            await _networkScanner.ScanAsync(SelectedInterface, progress, _scanCts.Token);

            // The count is recomputed only on normal completion. After a cancellation the last
            // progress report's text remains.
            UpdateDeviceCount();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Scan was cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scan failed");
            // The finally block does not reset ScanStatusText, so this message stays visible after
            // the scan ends.
            ScanStatusText = $"Scan failed: {ex.Message}";
        }
        finally
        {
            IsScanning = false;
            IsRefreshing = false;
            ScanButtonText = "Scan";
            IsProgressVisible = false;
            IsInterfaceSelectorEnabled = true;
            IsScanEnabled = SelectedInterface != null;
            // Dispose also cancels and disposes this source. Disposing a CancellationTokenSource
            // twice is harmless.
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    private void OnScanProgress(ScanProgress progress)
    {
        // Fire-and-forget UI update to avoid blocking background scan thread
        // Post is truly async, unlike Invoke which blocks until UI processes
        Dispatcher.UIThread.Post(() =>
        {
            ProgressValue = progress.PercentComplete;
            DeviceCountText = $"{progress.DevicesFound} devices";

            var verb = IsRefreshing ? "Refreshing" : "Scanning";

            // Example of the Scanning text: "Scanning 12/254 IPs (3 found)", where 12 is
            // CurrentHost and 254 is TotalHosts.
            ScanStatusText = progress.Status switch
            {
                ScanStatus.ReadingCache => progress.Message ?? "Reading ARP cache...",
                ScanStatus.Scanning => $"{verb} {progress.CurrentHost}/{progress.TotalHosts} IPs ({progress.DevicesFound} found)",
                ScanStatus.Complete => $"Complete - {progress.DevicesFound} devices found",
                ScanStatus.Cancelled => $"Cancelled - {progress.DevicesFound} devices found",
                ScanStatus.Error => progress.Message ?? "Scan error",
                _ => "Ready to scan"
            };

            // Check for permission errors and show elevation dialog
            if (progress.Status == ScanStatus.Error && (progress.ErrorInfo?.IsPermissionError ?? false))
            {
                // This runs inside the posted callback, so the permission handling and its
                // property changes happen on the UI thread.
                HandlePermissionError(progress.ErrorInfo);
            }
        });
    }

    /// <summary>
    /// Raises the limited scan mode event when the mode changes.
    /// </summary>
    partial void OnIsLimitedScanModeChanged(bool value)
    {
        OnLimitedScanModeChanged?.Invoke(value);
    }

    /// <summary>
    /// Handles permission errors by showing the elevation prompt dialog.
    /// </summary>
    /// <param name="errorInfo">The error info containing permission details.</param>
    private void HandlePermissionError(ScanErrorInfo errorInfo)
    {
        // Skip if user already chose to continue limited
        if (_suppressElevationPrompt || IsLimitedScanMode)
        {
            return;
        }

        // This is set before the dialog is shown, so further permission errors in the same scan
        // return early at the guard above. Nothing here sets it back to false.
        IsLimitedScanMode = true;
        LimitedScanModeReason = errorInfo.Message;

        _logger.LogWarning("Permission error detected: {Message}", errorInfo.Message);

        // Show elevation dialog on UI thread
        _ = ShowElevationDialogAsync().ContinueWith(
            t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    _logger.LogError(t.Exception, "Failed to show elevation dialog");
                }
            },
            TaskScheduler.Default);
    }

    /// <summary>
    /// Shows the elevation prompt dialog.
    /// </summary>
    public async Task ShowElevationDialogAsync()
    {
        // Prevent duplicate dialogs using interlocked guard
        if (Interlocked.CompareExchange(ref _isShowingElevationDialog, 1, 0) != 0 || _suppressElevationPrompt)
        {
            return;
        }

        try
        {
            var mainWindow = GetMainWindow();
            if (mainWindow == null)
            {
                _logger.LogWarning("Main window not available for elevation dialog");
                return;
            }

            var dialog = new ElevationPromptDialog();
            await dialog.ShowDialog(mainWindow);

            if (dialog.DontAskAgain)
            {
                _suppressElevationPrompt = true;
                _logger.LogDebug("User chose to suppress elevation prompts for this session");
            }

            if (dialog.RestartAsAdmin)
            {
                _logger.LogInformation("User chose to restart as administrator");
                if (_privilegeService != null)
                {
                    var success = await _privilegeService.RestartAsAdministratorAsync();
                    if (!success)
                    {
                        _logger.LogWarning("Elevation was cancelled or failed");
                        // User declined UAC; limited scan mode is already set
                    }
                    // If success, the app closes and restarts
                }
                else
                {
                    _logger.LogWarning("Privilege service not available");
                }
            }
            else if (dialog.ContinueLimited)
            {
                _logger.LogInformation("User chose to continue in limited mode");
            }
        }
        finally
        {
            // The flag is released in finally so that a missing main window or a dialog exception
            // does not block later prompts.
            Interlocked.Exchange(ref _isShowingElevationDialog, 0);
        }
    }

    /// <summary>
    /// This is an async void event handler, so any exception escaping it would go to the
    /// synchronization context and could end the process. The persistence step is therefore wrapped
    /// in its own try/catch.
    /// </summary>
    private async void OnDeviceDiscovered(object? sender, DiscoveredDevice device)
    {
        // The UI add is queued first, and persistence continues on the scanner's thread without
        // waiting for it. A failed upsert leaves the device visible but absent from the store.
        // A device listed already (same MAC, or same IP where the MAC is unknown) is replaced.
        Dispatcher.UIThread.Post(() =>
        {
            var listed = DiscoveredDevices.FirstOrDefault(d => d.MacAddressString == device.MacAddressString &&
                (device.MacAddress != null || d.IpAddress.Equals(device.IpAddress)));
            if (listed != null)
                DiscoveredDevices[DiscoveredDevices.IndexOf(listed)] = device;
            else
                DiscoveredDevices.Add(device);
            UpdateDeviceCount();
        });

        try
        {
            var now = DateTime.UtcNow;
            var entity = new DeviceEntity
            {
                IpAddress = device.IpAddressString,
                MacAddress = device.MacAddressString,
                DeviceName = device.Hostname,
                Vendor = device.Vendor,
                Status = device.IsOnline != false ? 1 : 0,
                FirstSeen = now.ToString("O"),
                LastSeen = now.ToString("O")
            };
            await _deviceRepository.UpsertDeviceAsync(entity).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist device {Mac}", device.MacAddressString);
        }
    }

    /// <summary>
    /// Loads persisted devices from SQLite database and adds them to the DiscoveredDevices collection.
    /// This is called on startup to restore previously discovered devices.
    /// </summary>
    public async Task LoadPersistedDevicesAsync()
    {
        try
        {
            var entities = await _deviceRepository.GetAllDevicesAsync().ConfigureAwait(false);

            // The lambda updates count on the UI thread. It is read only after InvokeAsync has
            // completed.
            var count = 0;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var entity in entities)
                {
                    // Devices already in the list are matched by MAC, ignoring case, because a
                    // scan may have added entries before this load finished. Entities whose IP
                    // does not parse are skipped.
                    var existing = DiscoveredDevices.Any(d =>
                        d.MacAddressString.Equals(entity.MacAddress, StringComparison.OrdinalIgnoreCase));

                    if (!existing && System.Net.IPAddress.TryParse(entity.IpAddress, out var ip))
                    {
                        var macBytes = ParseMacAddress(entity.MacAddress);
                        var device = new DiscoveredDevice
                        {
                            IpAddress = ip,
                            MacAddress = macBytes != null ? new System.Net.NetworkInformation.PhysicalAddress(macBytes) : null,
                            IsOnline = entity.Status == 1,
                            Vendor = entity.Vendor ?? "",
                            Hostname = entity.DeviceName
                        };
                        DiscoveredDevices.Add(device);
                        count++;
                    }
                }
                UpdateDeviceCount();
            });

            _logger.LogInformation("Loaded {Count} persisted devices from database", count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load persisted devices");
        }
    }

    /// <summary>
    /// Accepts 12 hex digits with optional ':', '-' or '.' separators. "AA:BB:CC:DD:EE:FF" and
    /// "aabb.ccdd.eeff" both give 6 bytes. "Unknown", null, a wrong length or a non-hex pair give
    /// null, and the device is then added without a MAC.
    /// </summary>
    private static byte[]? ParseMacAddress(string? mac)
    {
        if (string.IsNullOrEmpty(mac) || mac == "Unknown")
        {
            return null;
        }

        try
        {
            var cleaned = mac.Replace(":", "").Replace("-", "").Replace(".", "");
            if (cleaned.Length != 12)
            {
                return null;
            }

            var bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                // Convert.ToByte with base 16 throws FormatException on a non-hex pair. The catch
                // below turns that into null.
                bytes[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    private void UpdateDeviceCount()
    {
        // One device reads "1 device"; zero or several read, for example, "0 devices".
        DeviceCountText = DiscoveredDevices.Count == 1
            ? "1 device"
            : $"{DiscoveredDevices.Count} devices";

        // Update export button state
        IsExportEnabled = DiscoveredDevices.Count > 0;
        // CanClear and CanExport depend on DiscoveredDevices.Count, which raises no property
        // change. Both commands are re-queried by hand here.
        ClearCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
    }

    // MARK: Menu Command Methods

    [RelayCommand]
    private void OpenSettings()
    {
        if (ShowSettingsInPanel != null)
        {
            ShowSettingsInPanel.Invoke();
        }
        else
        {
            _logger.LogWarning("Settings panel callback not configured");
        }
    }

    [RelayCommand]
    private void OpenNetworkManagement()
    {
        var mainWindow = GetMainWindow();
        if (mainWindow == null)
        {
            _logger.LogWarning("Main window not available for Network Management");
            return;
        }

        // If the window's DataContext is not a MainWindowViewModel, null is passed as the device
        // list.
        var parentViewModel = mainWindow.DataContext as MainWindowViewModel;
        var devices = parentViewModel?.DeviceTable.Devices;
        var managementWindow = new NetworkManagementWindow(devices);
        // Show with an owner opens the window modelessly, so this method returns at once.
        managementWindow.Show(mainWindow);

        _logger.LogInformation("Opened Network Management window");
    }

    /// <summary>
    /// Whether the device list can be cleared.
    /// </summary>
    private bool CanClear => DiscoveredDevices.Count > 0 && !IsScanning;

    [RelayCommand(CanExecute = nameof(CanClear))]
    private async Task ClearAsync()
    {
        // A second Clear while the confirmation dialog is open is ignored. The flag is reset in
        // finally on every path.
        if (_isShowingClearDialog)
        {
            return;
        }

        try
        {
            _isShowingClearDialog = true;

            // Show confirmation dialog
            var confirmed = await ShowClearConfirmationAsync().ConfigureAwait(true);
            if (!confirmed)
            {
                return;
            }

            _logger.LogInformation("Clearing all discovered devices");
            // The store is emptied first, and the UI list is cleared only if that succeeds. If the
            // delete throws, the list is left intact and the error is logged.
            await _deviceRepository.DeleteAllDevicesAsync().ConfigureAwait(true);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DiscoveredDevices.Clear();
                UpdateDeviceCount();
            });
            _logger.LogInformation("All devices cleared successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear devices");
        }
        finally
        {
            _isShowingClearDialog = false;
        }
    }

    /// <summary>
    /// Shows a confirmation dialog for clearing devices.
    /// </summary>
    private async Task<bool> ShowClearConfirmationAsync()
    {
        var mainWindow = GetMainWindow();
        if (mainWindow == null)
        {
            _logger.LogWarning("Main window not available for confirmation dialog");
            // Without a main window nothing is confirmed, so nothing gets deleted.
            return false;
        }

        var dialog = new ClearConfirmationDialog();
        await dialog.ShowDialog(mainWindow);
        return dialog.Confirmed;
    }

    /// <summary>
    /// Whether the current device list can be exported to a CSV file.
    /// </summary>
    private bool CanExport => DiscoveredDevices.Count > 0 && !IsScanning && !_isExporting;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // Export already in progress
        if (_isExporting)
        {
            return;
        }

        if (DiscoveredDevices.Count == 0)
        {
            _logger.LogWarning("No devices to export");
            ScanStatusText = "No devices to export";
            return;
        }

        try
        {
            _isExporting = true;
            ExportCommand.NotifyCanExecuteChanged();

            var mainWindow = GetMainWindow();
            // No Window
            if (mainWindow == null)
            {
                _logger.LogWarning("Main window not available for file dialog");
                ScanStatusText = "Export failed: Window not available";
                return;
            }

            var storageProvider = TopLevel.GetTopLevel(mainWindow)?.StorageProvider;
            // Not Provided File Save Feature
            if (storageProvider?.CanSave != true)
            {
                _logger.LogWarning("File save dialog not supported on this platform");
                ScanStatusText = "Export failed: File dialog not supported";
                return;
            }

            // The file name uses the local date in yyyy-MM-dd form.
            var suggestedName = $"Perceptron-Export-{DateTime.Now:yyyy-MM-dd}.csv";

            var options = new FilePickerSaveOptions
            {
                Title = "Export Devices to CSV",
                SuggestedFileName = suggestedName,
                FileTypeChoices = [new FilePickerFileType("CSV Files") { Patterns = ["*.csv"] }],
                DefaultExtension = "csv"
            };

            // Set suggested start location
            if (!string.IsNullOrEmpty(_lastExportFolder))
            {
                options.SuggestedStartLocation = await storageProvider.TryGetFolderFromPathAsync(_lastExportFolder).ConfigureAwait(true);
            }
            else
            {
                options.SuggestedStartLocation = await storageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents).ConfigureAwait(true);
            }

            using var file = await storageProvider.SaveFilePickerAsync(options).ConfigureAwait(true);

            // User cancel the dialog
            if (file == null)
            {
                _logger.LogDebug("Export cancelled by user");
                return;
            }

            // Only allow local file paths
            if (!file.Path.IsFile)
            {
                _logger.LogWarning("Selected path is not a local file: {Path}", file.Path);
                ScanStatusText = "Export failed: Invalid file location";
                return;
            }

            var filePath = file.Path.LocalPath;
            var fileName = Path.GetFileName(filePath);

            ScanStatusText = "Exporting...";

            // The CSV comes from the repository rather than DiscoveredDevices. The search filter
            // has no effect on it, and devices whose upsert failed are left out.
            var entities = await _deviceRepository.GetAllDevicesAsync().ConfigureAwait(true);
            var deviceList = entities.ToList();

            // The store can be empty even when the on-screen list is not, for example when every
            // upsert failed.
            if (deviceList.Count == 0)
            {
                ScanStatusText = "No devices to export";
                return;
            }

            var success = await _csvExportService.ExportDevicesToFileAsync(deviceList, filePath).ConfigureAwait(true);

            // Export success
            if (success)
            {
                // The folder is remembered only when the export service reports success.
                _lastExportFolder = Path.GetDirectoryName(filePath);
                _logger.LogInformation("Exported {Count} devices to {Path}", deviceList.Count, filePath);
                ScanStatusText = $"Exported {deviceList.Count} devices to {fileName}";
            }
            else
            {
                ScanStatusText = "Export failed";
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Export failed: Permission denied");
            ScanStatusText = "Export failed: Permission denied";
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogError(ex, "Export failed: Folder not found");
            ScanStatusText = "Export failed: Folder not found";
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Export failed: {Message}", ex.Message);
            ScanStatusText = $"Export failed: {ex.Message}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export failed");
            ScanStatusText = $"Export failed: {ex.Message}";
        }
        finally
        {
            _isExporting = false;
            ExportCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Handles OvrC connection connected event.
    /// </summary>
    private void OnOvrCConnected(object? sender, EventArgs e)
    {
        // The OvrC events may arrive on any thread, so the bound property is set through the
        // dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            IsOvrCConnected = true;
        });
    }

    /// <summary>
    /// Handles OvrC connection disconnected event.
    /// </summary>
    private void OnOvrCDisconnected(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsOvrCConnected = false;
        });
    }

    /// <summary>
    /// Refreshes the OvrC connection status (called when settings change).
    /// </summary>
    public void RefreshOvrCStatus()
    {
        if (_ovrcManager != null)
        {
            IsOvrCEnabled = _ovrcManager.Settings.IsEnabled;
            IsOvrCConnected = _ovrcManager.IsConnected;
        }
    }

    /// <summary>
    /// Refreshes the Google connection status (called when settings change).
    /// </summary>
    public void RefreshGoogleStatus()
    {
        if (_documentationManager != null)
        {
            IsGoogleEnabled = _documentationManager.IsEnabled;
            IsGoogleConnected = _documentationManager.IsAuthenticated;
        }
    }

#pragma warning disable CA1816
    public void Dispose()
    {
        // Unsubscribing removes this instance from the scanner's and OvrC manager's delegate
        // lists, so their events no longer call into a disposed view model.
        _networkScanner.DeviceDiscovered -= OnDeviceDiscovered;

        // Unsubscribe from OvrC events
        if (_ovrcManager != null)
        {
            _ovrcManager.OnConnected -= OnOvrCConnected;
            _ovrcManager.OnDisconnected -= OnOvrCDisconnected;
        }

        // Cancelling first stops a running scan or debounce delay before its token source is
        // disposed.
        _scanCts?.Cancel();
        _scanCts?.Dispose();

        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
    }
#pragma warning restore CA1816
}
