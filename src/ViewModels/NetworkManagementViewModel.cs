/*
 * Drives a window that lines up devices found on the network against firewall DHCP reservations
 * and spreadsheet documentation entries, and lets the user act on the differences. InitializeAsync
 * runs a fixed sequence: detected firewalls, saved firewall settings, device profiles, subnet and
 * its sheet configurations, then a comparison pass. RefreshComparisonAsync merges scanned devices
 * with the managers' reservations and documented devices, asks the comparison service for
 * per-device results, adds suggested addresses, filters and sorts them, and publishes them to the
 * bound list. Several data-changing commands and both manager change events end by rerunning it.
 * The firewall address field feeds the web URL, the network prefix for suggestions and the subnet
 * used to look up sheet configurations.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Models.Comparison;
using Perceptron.Models.Documentation;
using Perceptron.Models.Firewall;
using Perceptron.Models.IPAM;
using Perceptron.Services.Comparison;
using Perceptron.Services.Data;
using Perceptron.Services.Documentation;
using Perceptron.Services.Documentation.GoogleDrive;
using Perceptron.Services.Firewall;
using Perceptron.Services.IPAM;
using Perceptron.Views;

namespace Perceptron.ViewModels;

/// <summary>
/// ViewModel for the Network Management window.
/// </summary>
public partial class NetworkManagementViewModel : ViewModelBase
{
    /// <summary>
    /// Opened by the setup-guide command, and also the fallback when OpenSonicWallScreenshot finds
    /// no local image file.
    /// </summary>
    private const string SonicWallSetupGuideUrl =
        "https://www.sonicwall.com/support/knowledge-base/enable-sonicos-api-in-gen7-and-gen6-firewall-ui/kA1VN0000000NhR0AU";

    /// <summary>
    /// File name looked for in three candidate docs folders, in order, by OpenSonicWallScreenshot.
    /// </summary>
    private const string SonicWallScreenshotFileName = "SonicOS6x-API-Settings.jpg";

    /// <summary>
    /// Collaborators are injected once and kept for the view model's lifetime. The firewall and
    /// documentation managers are also event sources subscribed in the constructor. The drive
    /// service and column detector are only passed on to the sheet dialogs' view models.
    /// </summary>
    private readonly IDeviceRepository _deviceRepository;
    private readonly IFirewallIntegrationManager _firewallManager;
    private readonly IDocumentationIntegrationManager _documentationManager;
    private readonly IComparisonService _comparisonService;
    private readonly IDeviceProfileService _profileService;
    private readonly IIpAllocationService _allocationService;
    private readonly IFirewallSettingsService _firewallSettingsService;
    private readonly ISheetProfileRepository _sheetProfileRepository;
    private readonly IGoogleDriveService _driveService;
    private readonly IColumnMappingDetector _columnMappingDetector;
    private readonly ILogger<NetworkManagementViewModel> _logger;

    /// <summary>
    /// Devices provided directly from main window scan.
    /// </summary>
    private IReadOnlyList<Device>? _providedDevices;

    /// <summary>
    /// Holds the results after filtering and sorting, refilled in place on the UI thread. With a
    /// filter active it can hold fewer entries than the Summary counts.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DeviceComparisonResult> _comparisonResults = new();

    [ObservableProperty]
    private DeviceComparisonResult? _selectedResult;

    /// <summary>
    /// Built from the full, unfiltered result set. TotalCount, OkCount and NeedingAttentionCount
    /// read from it and fall back to zero while it is null.
    /// </summary>
    [ObservableProperty]
    private ComparisonSummary? _summary;

    /// <summary>
    /// Set while a comparison or documentation refresh runs. Because RefreshDocumentationAsync
    /// awaits RefreshComparisonAsync, the inner finally clears it before the outer one does.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Shared status line written by the comparison, reservation, documentation and sheet commands,
    /// so the last one to finish decides the text.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Ready";

    /// <summary>
    /// Set from the result of ConnectAsync at load or test time. The reservation commands check the
    /// manager's own IsConnected rather than this flag.
    /// </summary>
    [ObservableProperty]
    private bool _isFirewallConnected;

    /// <summary>
    /// Copied from the manager during initialization and set to true after a successful
    /// documentation refresh.
    /// </summary>
    [ObservableProperty]
    private bool _isDocumentationConnected;

    /// <summary>
    /// Key matched by ApplyFilter. "All", and any value that matches no case there, leaves the
    /// results unfiltered.
    /// </summary>
    [ObservableProperty]
    private string _filterStatus = "All";

    #region Firewall Settings Properties

    /// <summary>
    /// Detected firewalls from the network scan.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DetectedFirewallInfo> _detectedFirewalls = new();

    /// <summary>
    /// Currently selected firewall from dropdown.
    /// </summary>
    [ObservableProperty]
    private DetectedFirewallInfo? _selectedFirewall;

    /// <summary>
    /// Called when SelectedFirewall changes - populate fields from selection.
    /// </summary>
    partial void OnSelectedFirewallChanged(DetectedFirewallInfo? value)
    {
        // Clearing the selection leaves the entered address and type as they are.
        if (value == null) return;

        // Populate IP address
        FirewallIpAddress = value.IpAddress;

        // Auto-select firewall type based on vendor
        if (value.Vendor.Contains("SonicWall", StringComparison.OrdinalIgnoreCase))
        {
            // The index is cast straight to FirewallType when saving, so 0 and 2 must equal those
            // enum values. A vendor that matches neither check leaves the current index unchanged.
            FirewallTypeIndex = 0;
        }
        else if (value.Vendor.Contains("Fortinet", StringComparison.OrdinalIgnoreCase) ||
                 value.Vendor.Contains("FortiGate", StringComparison.OrdinalIgnoreCase))
        {
            // Both vendor spellings in this branch map to the same index.
            FirewallTypeIndex = 2;
        }
    }

    /// <summary>
    /// Generate network prefix from current firewall IP (e.g., "192.168.200" from "192.168.200.1").
    /// </summary>
    public string NetworkPrefix => GetNetworkPrefix();

    /// <summary>
    /// Construct full URL for the firewall web interface.
    /// </summary>
    public string FirewallFullUrl
    {
        get
        {
            // An empty field gives an empty URL, which OpenFirewallUrl treats as nothing to open.
            if (string.IsNullOrEmpty(FirewallIpAddress)) return "";
            // Strip any existing protocol prefix and build proper URL
            var baseUrl = FirewallIpAddress.Replace("https://", "").Replace("http://", "").TrimEnd('/');
            return $"https://{baseUrl}";
        }
    }

    /// <summary>
    /// Firewall IP address entered by user (without https://).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirewallFullUrl))]
    [NotifyPropertyChangedFor(nameof(NetworkPrefix))]
    private string _firewallIpAddress = "";

    /// <summary>
    /// Firewall type index (0=SonicWall, 2=FortiGate).
    /// </summary>
    [ObservableProperty]
    private int _firewallTypeIndex;

    /// <summary>
    /// Firewall admin username.
    /// </summary>
    [ObservableProperty]
    private string _firewallUsername = "";

    /// <summary>
    /// Firewall admin password.
    /// </summary>
    [ObservableProperty]
    private string _firewallPassword = "";

    /// <summary>
    /// Status text for firewall connection.
    /// </summary>
    [ObservableProperty]
    private string _firewallConnectionStatus = "";

    /// <summary>
    /// True while testing firewall connection.
    /// </summary>
    [ObservableProperty]
    private bool _isTestingConnection;

    /// <summary>
    /// Current firewall ID for updates.
    /// </summary>
    private int _currentFirewallId;

    #endregion

    /// <summary>
    /// Sorted by name on load. SelectedProfile points into this list, and SaveProfileAsync edits
    /// that same instance in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DeviceProfile> _deviceProfiles = new();

    [ObservableProperty]
    private DeviceProfile? _selectedProfile;

    /// <summary>
    /// Octets are edited as text so that any input can be shown. SaveProfileAsync parses both boxes
    /// as bytes before anything is written.
    /// </summary>
    [ObservableProperty]
    private string _selectedProfileOctetStart = "";

    [ObservableProperty]
    private string _selectedProfileOctetEnd = "";

    [ObservableProperty]
    private string _profileSaveStatus = "";

    partial void OnSelectedProfileChanged(DeviceProfile? value)
    {
        // Clears the previous save result so it is not shown against a different profile.
        ProfileSaveStatus = "";
        if (value == null)
        {
            SelectedProfileOctetStart = "";
            SelectedProfileOctetEnd = "";
        }
        else
        {
            // Use new properties if set, otherwise extract from legacy strings
            if (value.IpRangeStartOctet > 0 || value.IpRangeEndOctet > 0)
            {
                // A profile counts as using octets when either value is non-zero. For example,
                // start 0 and end 50 shows "0" and "50", while 0 and 0 falls through to the legacy
                // strings.
                SelectedProfileOctetStart = value.IpRangeStartOctet.ToString();
                SelectedProfileOctetEnd = value.IpRangeEndOctet.ToString();
            }
            else
            {
                SelectedProfileOctetStart = ExtractLastOctet(value.IpRangeStart);
                SelectedProfileOctetEnd = ExtractLastOctet(value.IpRangeEnd);
            }
        }
    }

    #region Documentation Sheet Configuration

    /// <summary>
    /// Current subnet being viewed (e.g., "192.168.1.0/24").
    /// </summary>
    [ObservableProperty]
    private string _currentSubnetCidr = "";

    /// <summary>
    /// Sheet configurations for the current subnet.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SheetProfile> _subnetSheetConfigs = new();

    /// <summary>
    /// Selected sheet config for editing.
    /// </summary>
    [ObservableProperty]
    private SheetProfile? _selectedSheetConfig;

    #endregion


    /// <summary>
    /// Every collaborator comes in by injection. The sheet dialog view models created later are
    /// built by hand from the drive service, the column detector and this class's logger.
    /// </summary>
    public NetworkManagementViewModel(
        IDeviceRepository deviceRepository,
        IFirewallIntegrationManager firewallManager,
        IDocumentationIntegrationManager documentationManager,
        IComparisonService comparisonService,
        IDeviceProfileService profileService,
        IIpAllocationService allocationService,
        IFirewallSettingsService firewallSettingsService,
        ISheetProfileRepository sheetProfileRepository,
        IGoogleDriveService driveService,
        IColumnMappingDetector columnMappingDetector,
        ILogger<NetworkManagementViewModel> logger)
    {
        _deviceRepository = deviceRepository;
        _firewallManager = firewallManager;
        _documentationManager = documentationManager;
        _comparisonService = comparisonService;
        _profileService = profileService;
        _allocationService = allocationService;
        _firewallSettingsService = firewallSettingsService;
        _sheetProfileRepository = sheetProfileRepository;
        _driveService = driveService;
        _columnMappingDetector = columnMappingDetector;
        _logger = logger;

        // Subscribe to changes
        _firewallManager.ReservationsChanged += OnReservationsChanged;
        // Either event starts a full comparison through the unawaited handlers near the end of the
        // class.
        _documentationManager.DevicesChanged += OnDocumentedDevicesChanged;
    }

    /// <summary>
    /// Sets the scanned devices to compare. Must be called before InitializeAsync.
    /// </summary>
    public void SetScannedDevices(IEnumerable<Device> devices)
    {
        // Copied into a list so that later reads do not re-enumerate the caller's sequence. An
        // empty list is treated like no list at all, and the comparison then reads from the
        // repository.
        _providedDevices = devices.ToList();
    }

    /// <summary>
    /// Initializes the view model by loading saved settings and comparison data.
    /// </summary>
    public async Task InitializeAsync()
    {
        // First load detected firewalls so dropdown has options
        await LoadDetectedFirewallsAsync();

        // Then load saved settings (which can override selection)
        await LoadFirewallSettingsAsync();

        // Firewall settings are loaded before subnet detection below, because
        // DetectSubnetAndLoadConfigsAsync prefers FirewallIpAddress over the first stored device's
        // address.
        await LoadProfilesAsync();

        // Check connections
        IsDocumentationConnected = _documentationManager.IsAuthenticated;

        // Detect subnet and load sheet configs before refreshing assignments
        await DetectSubnetAndLoadConfigsAsync();

        // Runs last, so the settings load and any automatic connection attempt have finished, and
        // FirewallIpAddress is set for the network prefix used in suggestions.
        await RefreshComparisonAsync();
    }

    /// <summary>
    /// Loads IP addresses of detected firewalls from device discovery for the dropdown.
    /// </summary>
    private async Task LoadDetectedFirewallsAsync()
    {
        try
        {
            // Reads every stored device rather than the list passed to SetScannedDevices, so the
            // dropdown reflects the repository even when a scan list was provided.
            var allDevices = await _deviceRepository.GetAllDevicesAsync();
            var firewalls = allDevices
                .Where(d => !string.IsNullOrEmpty(d.Vendor) &&
                           (d.Vendor.Contains("SonicWall", StringComparison.OrdinalIgnoreCase) ||
                            d.Vendor.Contains("Fortinet", StringComparison.OrdinalIgnoreCase) ||
                            d.Vendor.Contains("FortiGate", StringComparison.OrdinalIgnoreCase) ||
                            d.Vendor.Contains("Ubiquiti", StringComparison.OrdinalIgnoreCase) ||
                            d.Vendor.Contains("pfSense", StringComparison.OrdinalIgnoreCase) ||
                            d.Vendor.Contains("MikroTik", StringComparison.OrdinalIgnoreCase)))
                .Select(d => new DetectedFirewallInfo
                {
                    IpAddress = d.IpAddress,
                    Vendor = d.Vendor ?? "Unknown"
                })
                .DistinctBy(f => f.IpAddress)
                .OrderBy(f => f.IpAddress)
                .ToList();

            // The collection is cleared and refilled in place so that bindings holding this
            // instance see the change.
            DetectedFirewalls.Clear();
            foreach (var fw in firewalls)
            {
                DetectedFirewalls.Add(fw);
            }
        }
        catch (Exception ex)
        {
            // A failure leaves whatever the dropdown held and lets initialization continue with
            // the settings load.
            _logger.LogWarning(ex, "Failed to load detected firewalls");
        }
    }

    /// <summary>
    /// Loads saved firewall settings and populates fields.
    /// </summary>
    private async Task LoadFirewallSettingsAsync()
    {
        try
        {
            // Only the primary record is read. When none is saved, the fields keep their defaults
            // and _currentFirewallId stays 0, so the next save creates a new record.
            var settings = await _firewallSettingsService.GetPrimaryAsync();
            if (settings != null)
            {
                _currentFirewallId = settings.Id;
                // The enum value becomes the dropdown index directly, mirroring the cast back to
                // FirewallType in SaveFirewallSettingsInternalAsync.
                FirewallTypeIndex = (int)settings.FirewallType;

                // Extract IP address from base URL
                var baseUrl = settings.BaseUrl
                    .Replace("https://", "")
                    .Replace("http://", "")
                    .TrimEnd('/');
                FirewallIpAddress = baseUrl;

                // Load credentials
                var credentials = await _firewallSettingsService.GetCredentialsAsync(settings.Id);
                FirewallUsername = credentials.Username ?? "";
                // The stored password is not copied into the field. A saved one shows as the
                // eight-asterisk mask, which the save path treats as unchanged and does not write
                // back.
                FirewallPassword = !string.IsNullOrEmpty(credentials.Password) ? "********" : "";

                // Auto-try to connect if configured
                if (settings.IsEnabled && !string.IsNullOrEmpty(credentials.Password))
                {
                    // A connection is attempted only for an enabled record with a stored password.
                    // An enabled record without one shows "Configured", and a disabled record
                    // shows an empty status.
                    FirewallConnectionStatus = "Connecting...";
                    var (success, message) = await _firewallManager.ConnectAsync();
                    IsFirewallConnected = success;
                    FirewallConnectionStatus = success ? "Connected" : $"Failed: {message}";
                }
                else
                {
                    FirewallConnectionStatus = settings.IsEnabled ? "Configured" : "";
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by ConnectAsync, is logged here and
            // initialization carries on.
            _logger.LogWarning(ex, "Failed to load firewall settings");
        }
    }

    /// <summary>
    /// Extracts the last octet from an IP address (e.g., "192.168.1.65" → "65").
    /// </summary>
    private static string ExtractLastOctet(string ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress)) return "";
        var parts = ipAddress.Split('.');
        // "10.0.0" has three parts and gives "". Any fourth part is returned unchecked, and the
        // text is validated by byte.TryParse only when the profile is saved.
        return parts.Length == 4 ? parts[3] : "";
    }

    [RelayCommand]
    private void OpenFirewallUrl()
    {
        // Nothing happens while the address field is empty.
        if (string.IsNullOrEmpty(FirewallFullUrl)) return;

        try
        {
            // UseShellExecute hands the URL to the operating system's default handler. Without it,
            // Process.Start would try to run the URL as an executable file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = FirewallFullUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open firewall URL: {Url}", FirewallFullUrl);
        }
    }

    [RelayCommand]
    private void OpenSonicWallSetupGuide()
    {
        // Same shell launch as OpenFirewallUrl, pointed at the constant guide link. Failures are
        // only logged.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = SonicWallSetupGuideUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open SonicWall setup guide URL");
        }
    }

    [RelayCommand]
    private void OpenSonicWallScreenshot()
    {
        try
        {
            // Candidates are tried in this order: four directories above the application base
            // directory, then a docs folder under the base directory, then one under the user's
            // application-data folder.
            var candidatePaths = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "docs", SonicWallScreenshotFileName),
                Path.Combine(AppContext.BaseDirectory, "docs", SonicWallScreenshotFileName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Perceptron", "docs", SonicWallScreenshotFileName)
            };

            foreach (var path in candidatePaths)
            {
                // The first file that exists opens in its associated viewer.
                if (File.Exists(path))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true
                    });
                    // Returning here means the online guide below opens only when none of the
                    // candidate files exists.
                    return;
                }
            }

            // Fall back to the online guide when no local screenshot exists
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = SonicWallSetupGuideUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open SonicWall screenshot");
        }
    }

    [RelayCommand]
    private async Task TestFirewallConnectionAsync()
    {
        // Re-entry guard, so a second click during a test returns at once instead of saving and
        // connecting twice.
        if (IsTestingConnection) return;

        // First save, then test
        IsTestingConnection = true;
        FirewallConnectionStatus = "Testing connection...";

        try
        {
            // Save settings first so test uses current values
            await SaveFirewallSettingsInternalAsync();

            // Now connect
            var (success, message) = await _firewallManager.ConnectAsync();
            // Reached only if the save did not throw. An exception from either the save or the
            // connect skips this, and the flag keeps its previous value.
            IsFirewallConnected = success;
            FirewallConnectionStatus = success ? "Connected!" : $"Failed: {message}";

            if (success)
            {
                // Only a successful connection triggers a refresh. On failure, the results already
                // shown stay in place.
                await RefreshComparisonAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to test firewall connection");
            // The raw exception message is shown in the connection status, not in StatusMessage.
            FirewallConnectionStatus = $"Error: {ex.Message}";
        }
        finally
        {
            // Reset in finally so the guard at the top cannot stay stuck after an exception.
            IsTestingConnection = false;
        }
    }

    [RelayCommand]
    private async Task SaveFirewallSettingsAsync()
    {
        FirewallConnectionStatus = "Saving...";

        try
        {
            // Unlike the test command, this saves without connecting or refreshing the comparison.
            await SaveFirewallSettingsInternalAsync();

            // Mask password field after save
            if (!string.IsNullOrEmpty(FirewallPassword) && FirewallPassword != "********")
            {
                // A newly typed password is replaced by the mask only after a successful save, so
                // a second save does not write it again. If the save throws, the typed text stays
                // for a retry.
                FirewallPassword = "********";
            }

            FirewallConnectionStatus = "Settings saved";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save firewall settings");
            FirewallConnectionStatus = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Upserts the settings record from the form fields, then the credentials. Exceptions propagate
    /// to the calling command. A stored id that no longer resolves yields a fresh record named
    /// "Default".
    /// </summary>
    private async Task SaveFirewallSettingsInternalAsync()
    {
        // Get or create settings
        var settings = _currentFirewallId > 0
            ? await _firewallSettingsService.GetByIdAsync(_currentFirewallId) ?? new FirewallSettings { Name = "Default" }
            : new FirewallSettings { Name = "Default" };

        // Update settings
        settings.IsEnabled = true;
        // Direct cast of the dropdown index, so the dropdown order must match the FirewallType
        // values.
        settings.FirewallType = (FirewallType)FirewallTypeIndex;
        settings.BaseUrl = string.IsNullOrEmpty(FirewallIpAddress)
            ? ""
            : $"https://{FirewallIpAddress.Replace("https://", "").Replace("http://", "").TrimEnd('/')}";
        // VerifySsl keeps the choice made in Settings; a new record starts at false for firewalls with self-signed certs
        settings.TimeoutSeconds = 30; // Default timeout

        // Save settings
        settings = await _firewallSettingsService.SaveAsync(settings);
        // The returned record carries the id assigned on first save. Later saves and the
        // credential calls below reuse it.
        _currentFirewallId = settings.Id;

        // Save credentials if password changed
        if (!string.IsNullOrEmpty(FirewallPassword) && FirewallPassword != "********")
        {
            // Any non-empty password other than the mask counts as new, so username and password
            // are written together.
            await _firewallSettingsService.SaveCredentialsAsync(settings.Id, FirewallUsername, FirewallPassword);
        }
        else if (!string.IsNullOrEmpty(FirewallUsername))
        {
            // Update username only if password hasn't changed
            var existing = await _firewallSettingsService.GetCredentialsAsync(settings.Id);
            // With the mask or an empty field, the stored password is written back under the
            // current username, so renaming the account does not require retyping the password. If
            // no password is stored, nothing is written.
            if (existing.Password != null)
            {
                await _firewallSettingsService.SaveCredentialsAsync(settings.Id, FirewallUsername, existing.Password);
            }
        }
    }

    /// <summary>
    /// Gets whether there are any comparison results.
    /// </summary>
    public bool HasResults => ComparisonResults.Count > 0;

    /// <summary>
    /// Gets the total device count.
    /// </summary>
    public int TotalCount => Summary?.TotalDevices ?? 0;

    /// <summary>
    /// Gets the OK count.
    /// </summary>
    public int OkCount => Summary?.OkCount ?? 0;

    /// <summary>
    /// Gets the needs attention count.
    /// </summary>
    public int NeedingAttentionCount => Summary?.NeedingAttentionCount ?? 0;

    [RelayCommand]
    private async Task RefreshComparisonAsync()
    {
        // This method can run while another call is still in progress, because event handlers,
        // SetFilter and other commands each start it.
        IsLoading = true;
        StatusMessage = "Loading comparison data...";

        try
        {
            // Use devices from main window scan if available, otherwise read from database
            List<Device> scannedDevices;
            if (_providedDevices != null && _providedDevices.Count > 0)
            {
                // Provided scan devices take precedence whenever the list is non-empty. A fresh
                // copy is made on each call.
                scannedDevices = _providedDevices.ToList();
                _logger.LogDebug("Using {Count} devices from main window scan", scannedDevices.Count);
            }
            else
            {
                var deviceEntities = await _deviceRepository.GetAllDevicesAsync();
                // Repository rows go through EntityToDevice, which replaces null text with empty
                // strings and unparsable timestamps with the current UTC time.
                scannedDevices = deviceEntities.Select(EntityToDevice).ToList();
                _logger.LogDebug("Loaded {Count} devices from database", scannedDevices.Count);
            }

            var reservations = _firewallManager.GetCachedReservations();
            var documentedDevices = _documentationManager.GetCachedDevices();

            // Counts are logged before comparing, so a result list that comes out empty can be
            // traced back to its empty inputs.
            _logger.LogInformation(
                "Comparison data: {Scanned} scanned devices, {Reserved} reservations, {Documented} documented",
                scannedDevices.Count, reservations.Count, documentedDevices.Count);

            var results = await _comparisonService.CompareAsync(scannedDevices, reservations, documentedDevices);

            // Collect all used IPs to prevent conflicts
            var usedIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in scannedDevices)
            {
                if (!string.IsNullOrEmpty(device.IpAddress))
                    usedIps.Add(device.IpAddress);
            }
            foreach (var doc in documentedDevices)
            {
                if (!string.IsNullOrEmpty(doc.IpAddress))
                    usedIps.Add(doc.IpAddress);
            }

            // Suggest IPs for devices needing reservations
            foreach (var result in results.Where(r =>
                r.Status == ComparisonStatus.NoReservation ||
                r.Status == ComparisonStatus.NewDevice))
            {
                // Suggestions run one at a time in result order, and each accepted address is
                // added to usedIps. Later devices therefore see the earlier suggestions as taken.
                await SuggestIpForResultAsync(result, reservations, usedIps);
            }

            // Pre-compute filter and sort off the UI thread
            var filteredResults = ApplyFilter(results)
                .OrderByDescending(r => r.NeedsAttention)
                .ThenBy(r => r.BestName)
                .ToList();

            // Update ObservableCollection on UI thread
            Dispatcher.UIThread.Post(() =>
            {
                // Posted rather than run inline so the bound collection is only touched on the UI
                // thread. The post can run after Summary and the status text below have already
                // updated.
                ComparisonResults.Clear();
                foreach (var result in filteredResults)
                {
                    ComparisonResults.Add(result);
                }
                // HasResults is raised again inside the post, because the count only changes once
                // the collection is refilled. The raise further down can fire before that happens.
                OnPropertyChanged(nameof(HasResults));
            });

            // Counts come from the unfiltered results, so they cover every device whatever
            // FilterStatus is set to.
            Summary = _comparisonService.GetSummary(results);

            // These are computed properties with no backing fields, so their change notifications
            // must be raised by hand after Summary changes.
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(OkCount));
            OnPropertyChanged(nameof(NeedingAttentionCount));

            // Produces text such as "Compared 12 devices, 3 need attention", taken from the
            // Summary just set.
            StatusMessage = $"Compared {TotalCount} devices, {NeedingAttentionCount} need attention";
            _logger.LogInformation("Comparison complete: {Total} devices, {Attention} need attention",
                TotalCount, NeedingAttentionCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh comparison");
            // On failure the previous list and Summary stay. IsLoading is still cleared in
            // finally.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshDocumentationAsync()
    {
        // Returns before touching IsLoading when the manager reports no authentication.
        if (!_documentationManager.IsAuthenticated)
        {
            StatusMessage = "Not authenticated with Google Sheets";
            return;
        }

        IsLoading = true;
        StatusMessage = "Refreshing documentation...";

        try
        {
            // Fetches fresh documented devices through the manager. If the manager raises
            // DevicesChanged, the subscribed handler starts its own comparison in addition to the
            // one below.
            await _documentationManager.RefreshDevicesAsync();
            IsDocumentationConnected = true;
            StatusMessage = "Documentation refreshed";

            // Recompare with new data
            await RefreshComparisonAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh documentation");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // RefreshComparisonAsync has already reset the flag on its way out. This reset covers
            // the path where the fetch threw before that call.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CreateReservationAsync(DeviceComparisonResult? result)
    {
        // A scanned device is required because its MAC becomes the reservation key. Rows that only
        // exist as reservations or documentation are ignored.
        if (result?.ScannedDevice == null) return;
        if (!_firewallManager.IsConnected)
        {
            StatusMessage = "Not connected to firewall";
            return;
        }

        // Show dialog with suggestions
        var suggestedIp = result.SuggestedIp ?? result.ScannedDevice.IpAddress;
        // Prefilled with the suggested address, or the device's current one, and with the
        // suggested name, or BestName.
        var dialog = new EditDeviceDialog();
        dialog.SetInitialValues(
            result.SuggestedName ?? result.BestName,
            suggestedIp,
            result.MacAddress);

        var mainWindow = GetMainWindow();
        if (mainWindow != null)
        {
            // Shown modally over the main window. Without a classic desktop main window, the
            // dialog is shown modeless below and the method returns at once, so nothing is created
            // from it.
            await dialog.ShowDialog(mainWindow);
        }
        else
        {
            dialog.Show();
            return;
        }

        // Cancelling, or leaving the name or address empty, ends here without a status message.
        if (!dialog.Confirmed || string.IsNullOrEmpty(dialog.DeviceName) || string.IsNullOrEmpty(dialog.IpAddress))
            return;

        // Set for this row while the firewall calls run, and reset in finally on every path,
        // including the early return for a missing scope.
        result.IsSyncing = true;
        try
        {
            // Get primary scope
            var scopes = await _firewallManager.GetScopesAsync();
            // The first scope returned is used as the target, so with several scopes the order
            // from GetScopesAsync decides which one.
            var scope = scopes.FirstOrDefault();
            if (scope == null)
            {
                StatusMessage = "No DHCP scope found";
                return;
            }

            // Create the reservation
            await _firewallManager.CreateReservationAsync(
                scope.Id,
                result.ScannedDevice.MacAddress,
                dialog.IpAddress,
                dialog.DeviceName);

            StatusMessage = $"Created reservation for {dialog.DeviceName}";
            await RefreshComparisonAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create reservation");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            result.IsSyncing = false;
        }
    }

    [RelayCommand]
    private async Task EditReservationAsync(DeviceComparisonResult? result)
    {
        // Requires an existing reservation on the row. The MAC shown in the dialog and sent in the
        // update comes from the result, not from the reservation.
        if (result?.Reservation == null) return;
        if (!_firewallManager.IsConnected)
        {
            StatusMessage = "Not connected to firewall";
            return;
        }

        // Show dialog with current values
        var dialog = new EditDeviceDialog();
        dialog.SetInitialValues(
            result.Reservation.Name,
            result.Reservation.IpAddress,
            result.MacAddress);

        var mainWindow = GetMainWindow();
        if (mainWindow != null)
        {
            await dialog.ShowDialog(mainWindow);
        }
        else
        {
            dialog.Show();
            return;
        }

        if (!dialog.Confirmed || string.IsNullOrEmpty(dialog.DeviceName) || string.IsNullOrEmpty(dialog.IpAddress))
            return;

        // Check if anything changed
        if (dialog.DeviceName == result.Reservation.Name && dialog.IpAddress == result.Reservation.IpAddress)
        {
            // The comparison is exact and case-sensitive, so changing only the letter case of the
            // name still counts as a change.
            StatusMessage = "No changes made";
            return;
        }

        result.IsSyncing = true;
        try
        {
            // A new object is built rather than mutating result.Reservation. Id, scope,
            // description and enabled state carry over, so only the name, address and MAC are
            // taken from this side.
            var updated = new DhcpReservation
            {
                Id = result.Reservation.Id,
                ScopeId = result.Reservation.ScopeId,
                MacAddress = result.MacAddress,
                Name = dialog.DeviceName,
                IpAddress = dialog.IpAddress,
                Description = result.Reservation.Description,
                IsEnabled = result.Reservation.IsEnabled
            };

            await _firewallManager.UpdateReservationAsync(updated);
            StatusMessage = $"Updated reservation for {dialog.DeviceName}";
            await RefreshComparisonAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update reservation");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            result.IsSyncing = false;
        }
    }

    [RelayCommand]
    private async Task AddToDocumentationAsync(DeviceComparisonResult? result)
    {
        // As with reservations, a scanned device is required. Its current address, vendor and
        // model go into the documented entry.
        if (result?.ScannedDevice == null) return;
        if (!_documentationManager.IsAuthenticated)
        {
            StatusMessage = "Not authenticated with Google Sheets";
            return;
        }

        // Show dialog with suggestion
        var dialog = new EditDeviceDialog();
        // The dialog's address box is prefilled, but the entry below takes the scanned device's
        // address, not the dialog value.
        dialog.SetInitialValues(
            result.SuggestedName ?? result.BestName,
            result.ScannedDevice.IpAddress,
            result.MacAddress);

        var mainWindow = GetMainWindow();
        if (mainWindow != null)
        {
            await dialog.ShowDialog(mainWindow);
        }
        else
        {
            dialog.Show();
            return;
        }

        // Only the name is required here, unlike the reservation commands, which also need an
        // address.
        if (!dialog.Confirmed || string.IsNullOrEmpty(dialog.DeviceName))
            return;

        result.IsSyncing = true;
        try
        {
            // LastSeen is stamped with the current UTC time, not the scan's own timestamp.
            var device = new DocumentedDevice
            {
                Name = dialog.DeviceName,
                MacAddress = result.MacAddress,
                IpAddress = result.ScannedDevice.IpAddress,
                DeviceType = result.BestDeviceType,
                Vendor = result.ScannedDevice.Vendor,
                Model = result.ScannedDevice.Model,
                LastSeen = DateTime.UtcNow
            };

            await _documentationManager.AddDeviceAsync(device);
            StatusMessage = $"Added {dialog.DeviceName} to documentation";
            await RefreshComparisonAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add to documentation");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            result.IsSyncing = false;
        }
    }

    [RelayCommand]
    private void SetFilter(string? status)
    {
        // Changing the filter reruns the whole comparison, including address suggestions, without
        // awaiting it, so the command returns before the list updates.
        FilterStatus = status!;
        _ = RefreshComparisonAsync();
    }

    [RelayCommand]
    private async Task LoadProfilesAsync()
    {
        try
        {
            var profiles = await _profileService.GetAllProfilesAsync();
            // Cleared only after the fetch succeeds, so a failed load keeps the previous list.
            DeviceProfiles.Clear();
            foreach (var profile in profiles.OrderBy(p => p.Name))
            {
                DeviceProfiles.Add(profile);
            }
            _logger.LogInformation("Loaded {Count} device profiles", DeviceProfiles.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load device profiles");
        }
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // Nothing to save without a selected profile. The dropdown selection decides which
        // instance is changed.
        if (SelectedProfile == null) return;

        try
        {
            ProfileSaveStatus = "Saving...";

            // Parse octet values from text boxes
            if (!byte.TryParse(SelectedProfileOctetStart, out byte startOctet) ||
                !byte.TryParse(SelectedProfileOctetEnd, out byte endOctet))
            {
                // byte.TryParse rejects blanks, text and values outside 0-255 such as "256".
                // Nothing is changed on the profile when either box fails.
                ProfileSaveStatus = "Error: Invalid octet (must be 0-255)";
                return;
            }

            // Equal values are allowed, so 100-100 is a one-address range. 0-0 also passes, but it
            // reloads as blank boxes, because OnSelectedProfileChanged treats two zero octets as
            // unset and the legacy strings are cleared below.
            if (startOctet > endOctet)
            {
                ProfileSaveStatus = "Error: Start must be <= End";
                return;
            }

            // Update the profile
            SelectedProfile.IpRangeStartOctet = startOctet;
            // The selected instance is changed in place before the save call, so if
            // SaveProfileAsync throws, the list entry still holds the new values.
            SelectedProfile.IpRangeEndOctet = endOctet;
            // Clear legacy strings since we're using octets now
            SelectedProfile.IpRangeStart = "";
            SelectedProfile.IpRangeEnd = "";
            SelectedProfile.ModifiedAt = DateTime.UtcNow;

            // The save status is set before the refresh, so a later comparison error shows in
            // StatusMessage while this still reads "Saved!".
            await _profileService.SaveProfileAsync(SelectedProfile);
            ProfileSaveStatus = "Saved!";
            _logger.LogInformation("Saved device profile: {Name} with octet range {Start}-{End}",
                SelectedProfile.Name, startOctet, endOctet);

            // Refresh comparison to apply new IP assignments
            await RefreshComparisonAsync();
        }
        catch (Exception ex)
        {
            ProfileSaveStatus = $"Error: {ex.Message}";
            _logger.LogError(ex, "Failed to save device profile");
        }
    }

    /// <summary>
    /// Fills SuggestedIp and SuggestedName only for results that have both a scanned device and a
    /// matched profile. Other results are left as the comparison service returned them.
    /// </summary>
    private async Task SuggestIpForResultAsync(
        DeviceComparisonResult result,
        IReadOnlyList<DhcpReservation> reservations,
        HashSet<string> usedIps)
    {
        if (result.ScannedDevice == null || result.MatchedProfile == null) return;

        // Every suggestion in one pass shares this prefix, taken from the firewall address field
        // or from the fixed fallback when the field is empty.
        var networkPrefix = GetNetworkPrefix();
        var allocation = await _allocationService.GetNextAvailableIpAsync(
            result.ScannedDevice,
            result.MatchedProfile,
            reservations,
            usedIps,
            networkPrefix).ConfigureAwait(false);

        // A null allocation leaves the result without a suggestion and leaves usedIps unchanged.
        if (allocation != null)
        {
            result.SuggestedIp = allocation.IpAddress;
            result.SuggestedName = allocation.SuggestedName;
            // Mark this IP as used for subsequent devices
            usedIps.Add(allocation.IpAddress);
        }
    }

    /// <summary>
    /// Gets the network prefix from current firewall settings or a default.
    /// </summary>
    private string GetNetworkPrefix()
    {
        // Try to get from firewall settings first
        if (!string.IsNullOrEmpty(FirewallIpAddress))
        {
            // Parsing is delegated to the allocation service, the same call subnet detection uses,
            // so both read the prefix from the field in the same way.
            return _allocationService.ExtractNetworkPrefix(FirewallIpAddress);
        }

        // Default fallback
        return "192.168.1";
    }

    private IEnumerable<DeviceComparisonResult> ApplyFilter(IEnumerable<DeviceComparisonResult> results)
    {
        // Keys must match the strings the view passes to SetFilter. "NoReservation" also takes new
        // and unmanaged devices, so "NewDevice" shows a subset of it.
        return FilterStatus switch
        {
            "NeedsAttention" => results.Where(r => r.NeedsAttention),
            "Ok" => results.Where(r => r.Status == ComparisonStatus.Ok),
            "NoReservation" => results.Where(r =>
                r.Status == ComparisonStatus.NoReservation ||
                r.Status == ComparisonStatus.NewDevice ||
                r.Status == ComparisonStatus.Unmanaged),
            "NotDocumented" => results.Where(r => r.Status == ComparisonStatus.NotDocumented),
            "NewDevice" => results.Where(r => r.Status == ComparisonStatus.NewDevice),
            "IpMismatch" => results.Where(r => r.Status == ComparisonStatus.IpMismatch),
            _ => results
        };
    }

    /// <summary>
    /// The event arguments are not used. Any reservation change starts a full, unawaited
    /// comparison, and that method's own try/catch keeps its exceptions from escaping into the
    /// event source.
    /// </summary>
    private void OnReservationsChanged(object? sender, ReservationsChangedEventArgs e)
    {
        // Refresh comparison when reservations change
        _ = RefreshComparisonAsync();
    }

    /// <summary>
    /// Same pattern as OnReservationsChanged, triggered by the documentation manager.
    /// </summary>
    private void OnDocumentedDevicesChanged(object? sender, DocumentedDevicesChangedEventArgs e)
    {
        // Refresh comparison when documented devices change
        _ = RefreshComparisonAsync();
    }

    /// <summary>
    /// Converts a DeviceEntity to a Device model.
    /// </summary>
    private static Device EntityToDevice(DeviceEntity entity)
    {
        // Timestamps are stored as text, so an unparsable or missing value becomes the current UTC
        // time; for example, an empty FirstSeen reads as now. A null name source becomes "Auto".
        return new Device
        {
            IpAddress = entity.IpAddress,
            MacAddress = entity.MacAddress,
            DeviceName = entity.DeviceName ?? string.Empty,
            Vendor = entity.Vendor ?? string.Empty,
            Model = entity.Model ?? string.Empty,
            DeviceType = entity.DeviceType ?? string.Empty,
            DnsName = entity.DnsName ?? string.Empty,
            MdnsName = entity.MdnsName ?? string.Empty,
            UpnpName = entity.UpnpName ?? string.Empty,
            Status = entity.Status,
            FirstSeen = DateTime.TryParse(entity.FirstSeen, out var first) ? first : DateTime.UtcNow,
            LastSeen = DateTime.TryParse(entity.LastSeen, out var last) ? last : DateTime.UtcNow,
            SelectedNameSource = entity.SelectedNameSource ?? "Auto",
            RawDiscoveryData = entity.RawDiscoveryData ?? string.Empty
        };
    }

    /// <summary>
    /// Gets the main application window.
    /// </summary>
    private static Window? GetMainWindow()
    {
        // Null outside the classic desktop lifetime. In that case callers above either show their
        // dialog modeless and stop, or skip the dialog entirely.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }

    #region Sheet Configuration Methods

    /// <summary>
    /// Detects the subnet from scanned devices and loads sheet configs.
    /// </summary>
    private async Task DetectSubnetAndLoadConfigsAsync()
    {
        try
        {
            // Detect subnet from firewall IP or scanned devices
            string? subnet = null;

            if (!string.IsNullOrEmpty(FirewallIpAddress))
            {
                var network = _allocationService.ExtractNetworkPrefix(FirewallIpAddress);
                subnet = $"{network}.0/24";
            }
            else
            {
                // Try to detect from scanned devices
                var allDevices = await _deviceRepository.GetAllDevicesAsync();
                // Only the first stored device is checked. If its address is empty, no subnet is
                // set even when later devices have one.
                var firstDevice = allDevices.FirstOrDefault();
                if (firstDevice != null && !string.IsNullOrEmpty(firstDevice.IpAddress))
                {
                    var network = _allocationService.ExtractNetworkPrefix(firstDevice.IpAddress);
                    subnet = $"{network}.0/24";
                }
            }

            // An empty CIDR skips the lookup and leaves SubnetSheetConfigs as it was.
            CurrentSubnetCidr = subnet ?? "";

            if (!string.IsNullOrEmpty(CurrentSubnetCidr))
            {
                await LoadSubnetSheetConfigsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to detect subnet and load sheet configs");
        }
    }

    /// <summary>
    /// Loads sheet configurations for the current subnet.
    /// </summary>
    private async Task LoadSubnetSheetConfigsAsync()
    {
        try
        {
            var configs = await _sheetProfileRepository.GetBySubnetAsync(CurrentSubnetCidr);
            // Cleared only after the repository returns, so a failed lookup keeps the previous
            // entries.
            SubnetSheetConfigs.Clear();
            foreach (var config in configs)
            {
                SubnetSheetConfigs.Add(config);
            }
            _logger.LogDebug("Loaded {Count} sheet configs for subnet {Subnet}", configs.Count, CurrentSubnetCidr);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load sheet configs for subnet {Subnet}", CurrentSubnetCidr);
        }
    }

    /// <summary>
    /// Opens the sheet browser dialog to select a Google Sheet.
    /// </summary>
    [RelayCommand]
    private async Task OpenSheetBrowserAsync()
    {
        try
        {
            // The dialog's view model is built by hand with a logger that discards output, rather
            // than being resolved from a container.
            var viewModel = new SheetBrowserDialogViewModel(
                _driveService,
                Microsoft.Extensions.Logging.Abstractions.NullLogger<SheetBrowserDialogViewModel>.Instance);

            var dialog = new SheetBrowserDialog
            {
                DataContext = viewModel
            };

            var mainWindow = GetMainWindow();
            if (mainWindow != null)
            {
                // Without a main window nothing is shown and the command ends silently. The
                // browser is only initialised on the path where it will be shown.
                await dialog.InitializeAsync();
                await dialog.ShowDialog(mainWindow);

                // Configuration continues only for a confirmed dialog with a chosen spreadsheet.
                if (dialog.Confirmed && dialog.SelectedSpreadsheet != null)
                {
                    await HandleSheetSelectedAsync(dialog.SelectedSpreadsheet);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open sheet browser");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Handles when a sheet is selected from the browser.
    /// </summary>
    private async Task HandleSheetSelectedAsync(DriveFileInfo selectedSheet)
    {
        try
        {
            // Check for default template
            var defaultTemplate = await _sheetProfileRepository.GetDefaultTemplateAsync();

            // The configuration view model shares this class's logger, so its entries appear under
            // this class's category.
            var viewModel = new SheetConfigurationViewModel(
                _driveService,
                _columnMappingDetector,
                _logger);

            var configDialog = new SheetConfigurationDialog
            {
                DataContext = viewModel
            };

            // Initialisation with the spreadsheet id runs before the template is applied, so the
            // template is applied on top of the initialised state.
            await viewModel.InitializeAsync(selectedSheet.Id);

            // Apply template if exists
            if (defaultTemplate != null)
            {
                viewModel.ApplyTemplate(defaultTemplate);
                // Pre-load headers for the template to set up column mappings
                await viewModel.ReloadHeadersCommand.ExecuteAsync(null);
            }

            var mainWindow = GetMainWindow();
            if (mainWindow != null)
            {
                // The configuration dialog is prepared even without a main window, but in that
                // case it is never shown and nothing is saved.
                await configDialog.ShowDialog(mainWindow);

                if (configDialog.Confirmed)
                {
                    // Clear other defaults if this is now the default template
                    if (viewModel.IsDefaultTemplate)
                    {
                        // Runs before the insert, so existing defaults are cleared before the new
                        // profile is stored.
                        await _sheetProfileRepository.ClearDefaultTemplateAsync();
                    }

                    // Only subnet, spreadsheet id, enabled flag and timestamps are set here.
                    // SubnetCidr takes CurrentSubnetCidr as it stands, which is empty when no
                    // subnet was detected.
                    var profile = new SheetProfile
                    {
                        SubnetCidr = CurrentSubnetCidr,
                        SpreadsheetId = selectedSheet.Id,
                        IsEnabled = true,
                        CreatedAt = DateTime.UtcNow,
                        ModifiedAt = DateTime.UtcNow
                    };

                    // Must run before the name is composed, because the name reads
                    // SheetDisplayName and TabName from the profile. A display name "Inventory"
                    // and tab "Sheet1" give "Inventory - Sheet1".
                    viewModel.ApplyToProfile(profile);

                    // Set name based on spreadsheet and tab
                    profile.Name = $"{profile.SheetDisplayName} - {profile.TabName}";

                    var id = await _sheetProfileRepository.InsertAsync(profile);
                    // The repository returns the new row's id, which RemoveSheetConfigAsync later
                    // passes to DeleteAsync.
                    profile.Id = id;

                    // Added to the visible list directly, without reloading from the repository.
                    SubnetSheetConfigs.Add(profile);
                    StatusMessage = $"Added sheet configuration: {profile.Name}";
                    _logger.LogInformation("Created sheet profile {Name}", profile.Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to configure selected sheet");
            StatusMessage = $"Error configuring sheet: {ex.Message}";
        }
    }

    /// <summary>
    /// Edits an existing sheet configuration.
    /// </summary>
    [RelayCommand]
    private async Task EditSheetConfigAsync(SheetProfile? profile)
    {
        if (profile == null) return;

        try
        {
            var viewModel = new SheetConfigurationViewModel(
                _driveService,
                _columnMappingDetector,
                _logger);

            var dialog = new SheetConfigurationDialog
            {
                DataContext = viewModel
            };

            // Seeded from the stored profile itself, not from a spreadsheet id as in the add path.
            await viewModel.InitializeFromProfileAsync(profile);

            var mainWindow = GetMainWindow();
            if (mainWindow != null)
            {
                await dialog.ShowDialog(mainWindow);

                if (dialog.Confirmed)
                {
                    // Clear other defaults if this is now the default template
                    if (viewModel.IsDefaultTemplate && !profile.IsDefaultTemplate)
                    {
                        // Defaults are cleared only when the profile is becoming the default. A
                        // profile that already was the default keeps its flag without a
                        // repository-wide clear.
                        await _sheetProfileRepository.ClearDefaultTemplateAsync();
                    }

                    // ApplyToProfile changes the same instance shown in SubnetSheetConfigs, so if
                    // UpdateAsync throws, the in-memory profile stays edited.
                    viewModel.ApplyToProfile(profile);
                    profile.Name = $"{profile.SheetDisplayName} - {profile.TabName}";
                    profile.ModifiedAt = DateTime.UtcNow;

                    await _sheetProfileRepository.UpdateAsync(profile);
                    StatusMessage = $"Updated {profile.Name}";
                    _logger.LogInformation("Updated sheet profile {Name}", profile.Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to edit sheet config");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Removes a sheet configuration.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSheetConfigAsync(SheetProfile? profile)
    {
        if (profile == null) return;

        try
        {
            // The repository delete runs first. The list entry is removed only when the delete did
            // not throw.
            await _sheetProfileRepository.DeleteAsync(profile.Id);
            SubnetSheetConfigs.Remove(profile);
            StatusMessage = $"Removed sheet configuration: {profile.Name}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove sheet config");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    #endregion
}
