/*
 * View model for the settings screen. It covers updates for the MAC vendor and Apple databases,
 * application self-update, SNMP credentials, OvrC credentials, Google Sheets sign-in and the
 * firewall enable flag. The constructor stores the services and starts six load tasks without
 * awaiting them, so the screen shows the field defaults until each load finishes. Loads and
 * commands share one pattern: service work runs with ConfigureAwait(false), property changes are
 * marshalled to the UI thread through the dispatcher, and exceptions are caught and logged instead
 * of reaching the caller. Busy flags stop commands from re-entering, and stored passwords appear
 * only as a fixed placeholder.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Models.Firewall;
using Perceptron.Services.Discovery;
using Perceptron.Services.Firewall;
using Perceptron.Services.Data;
using Perceptron.Services.OvrC;
using Perceptron.Services.Lookup;
using Perceptron.Services.Update;
using Perceptron.Services.Documentation.GoogleSheets;
using Perceptron.Services.Documentation;

namespace Perceptron.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {
        private readonly IMacVendorUpdateService _macVendorUpdateService;
        private readonly IMacVendorService _vendorService;
        private readonly IAppleDbUpdateService _appleDbUpdateService;
        private readonly IUpdateService _appUpdateService;
        private readonly ISnmpSettingsService _snmpSettingsService;
        private readonly IOvrCSettingsService _ovrcSettingsService;
        private readonly IOvrCIntegrationManager _ovrcManager;
        private readonly IFirewallSettingsService _firewallSettingsService;
        private readonly IFirewallIntegrationManager _firewallManager;
        private readonly GoogleSheetsAuthService _googleSheetsAuthService;
        private readonly IDocumentationSettingsService _documentationSettingsService;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ILogger<SettingsViewModel> _logger;

        /// <summary>
        /// Set by LoadDatabaseInfoAsync. These initial texts show until that load completes.
        /// </summary>
        [ObservableProperty]
        private string _lastCheckedText = "Never";

        [ObservableProperty]
        private string _lastDownloadedText = "Never";

        [ObservableProperty]
        private string _recordCountText = "0 records";

        [ObservableProperty]
        private string _updateStatusText = "";

        /// <summary>
        /// Check and download for the MAC vendor database both refuse to start while either of
        /// these two flags is set.
        /// </summary>
        [ObservableProperty]
        private bool _isCheckingForUpdates;

        [ObservableProperty]
        private bool _isDownloading;

        [ObservableProperty]
        private bool _isUpdateAvailable;

        // Apple Database
        [ObservableProperty]
        private string _appleLastCheckedText = "Never";

        [ObservableProperty]
        private string _appleLastDownloadedText = "Never";

        [ObservableProperty]
        private string _appleRecordCountText = "0 records";

        [ObservableProperty]
        private string _appleUpdateStatusText = "";

        /// <summary>
        /// Same mutual exclusion as the MAC vendor pair, applied to the Apple database commands.
        /// </summary>
        [ObservableProperty]
        private bool _isCheckingAppleUpdates;

        [ObservableProperty]
        private bool _isDownloadingApple;

        [ObservableProperty]
        private bool _isAppleUpdateAvailable;

        // App Update
        [ObservableProperty]
        private bool _isCheckingForAppUpdates;

        /// <summary>
        /// Both commands' CanExecute methods read this flag. The attributes make the buttons
        /// re-query whenever it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DownloadAppUpdateCommand))]
        [NotifyCanExecuteChangedFor(nameof(CheckForAppUpdatesCommand))]
        private bool _isDownloadingAppUpdate;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DownloadAppUpdateCommand))]
        private bool _isAppUpdateAvailable;

        /// <summary>
        /// Once set, CanDownloadAppUpdate returns false even while an update is available.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DownloadAppUpdateCommand))]
        private bool _isAppUpdateReady;

        [ObservableProperty]
        private string _appUpdateCheckStatus = "";

        /// <summary>
        /// Holds the last PercentComplete reported by the download. It is only set through posts to
        /// the UI thread.
        /// </summary>
        [ObservableProperty]
        private int _appDownloadProgress;
        #region SNMP Settings

        [ObservableProperty]
        private bool _isSnmpEnabled;

        /// <summary>
        /// IsSnmpV3 treats index 2 as v3 and any other index as v1/v2c. The value is cast to
        /// SnmpVersion on save.
        /// </summary>
        [ObservableProperty]
        private int _snmpVersionIndex;

        [ObservableProperty]
        private string _snmpCommunityString = "public";

        [ObservableProperty]
        private string _snmpUsername = "";

        [ObservableProperty]
        private int _snmpAuthProtocolIndex;

        [ObservableProperty]
        private string _snmpAuthPassword = "";

        [ObservableProperty]
        private int _snmpPrivProtocolIndex;

        [ObservableProperty]
        private string _snmpPrivPassword = "";

        [ObservableProperty]
        private bool _autoDiscoverSwitchPorts;

        /// <summary>
        /// True only while LoadSnmpSettingsAsync assigns the stored credentials.
        /// SaveSnmpCredentials returns early while it is set.
        /// </summary>
        private bool _isLoadingSnmpSettings;

        /// <summary>
        /// Both properties are false while SNMP is disabled. When enabled, index 0 or 1 makes
        /// IsSnmpV1V2c true and index 2 makes IsSnmpV3 true.
        /// </summary>
        public bool IsSnmpV1V2c => IsSnmpEnabled && SnmpVersionIndex != 2;
        public bool IsSnmpV3 => IsSnmpEnabled && SnmpVersionIndex == 2;



        /// <summary>
        /// Unlike the credential fields, the enabled flag is written directly to a service property
        /// instead of going through SaveSnmpCredentials.
        /// </summary>
        partial void OnIsSnmpEnabledChanged(bool value)
        {
            _snmpSettingsService.IsSnmpEnabled = value;
            // The two computed properties have no backing field, so their change is raised by hand
            // from each property they read.
            OnPropertyChanged(nameof(IsSnmpV1V2c));
            OnPropertyChanged(nameof(IsSnmpV3));
        }

        partial void OnSnmpVersionIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsSnmpV1V2c));
            OnPropertyChanged(nameof(IsSnmpV3));
            SaveSnmpCredentials();
        }

        /// <summary>
        /// Every credential field saves the whole credential set on each change of value.
        /// </summary>
        partial void OnSnmpCommunityStringChanged(string value) => SaveSnmpCredentials();
        partial void OnSnmpUsernameChanged(string value) => SaveSnmpCredentials();
        partial void OnSnmpAuthProtocolIndexChanged(int value) => SaveSnmpCredentials();
        partial void OnSnmpAuthPasswordChanged(string value) => SaveSnmpCredentials();
        partial void OnSnmpPrivProtocolIndexChanged(int value) => SaveSnmpCredentials();
        partial void OnSnmpPrivPasswordChanged(string value) => SaveSnmpCredentials();
        partial void OnAutoDiscoverSwitchPortsChanged(bool value) => _snmpSettingsService.AutoDiscoverSwitchPorts = value;

        /// <summary>
        /// Copies the service's default credentials with a with-expression and replaces the seven
        /// form fields, so any other members of the record carry over unchanged. The save task is
        /// discarded, so the change handler returns before the save finishes.
        /// </summary>
        private void SaveSnmpCredentials()
        {
            if (_isLoadingSnmpSettings) return;
            var creds = _snmpSettingsService.GetDefaultCredentials() with
            {
                Version = (SnmpVersion)SnmpVersionIndex,
                CommunityString = SnmpCommunityString,
                Username = SnmpUsername,
                AuthProtocol = (AuthProtocol)SnmpAuthProtocolIndex,
                AuthPassword = SnmpAuthPassword,
                PrivProtocol = (PrivProtocol)SnmpPrivProtocolIndex,
                PrivPassword = SnmpPrivPassword
            };
            _ = _snmpSettingsService.SaveCredentialsAsync(creds);
        }

        private async Task LoadSnmpSettingsAsync()
        {
            try
            {
                // Loading comes first so the service holds the stored values before any of them is
                // read.
                await _snmpSettingsService.LoadAsync().ConfigureAwait(false);
                // Each assignment below fires its change handler. Credential saves are skipped
                // while the stored values are being assigned.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // These two assignments happen before the loading flag is set. Their handlers
                    // write service properties and do not save credentials.
                    IsSnmpEnabled = _snmpSettingsService.IsSnmpEnabled;
                    AutoDiscoverSwitchPorts = _snmpSettingsService.AutoDiscoverSwitchPorts;

                    var creds = _snmpSettingsService.GetDefaultCredentials();
                    // The flag is set and cleared on the UI thread, where each change handler runs
                    // synchronously during its assignment. That way the flag covers exactly these
                    // seven assignments, and the finally block clears it even if one of them
                    // throws.
                    _isLoadingSnmpSettings = true;
                    try
                    {
                    SnmpVersionIndex = (int)creds.Version;
                    // Null stored strings fall back to these defaults. A null protocol becomes the
                    // enum's zero value through GetValueOrDefault.
                    SnmpCommunityString = creds.CommunityString ?? "public";
                    SnmpUsername = creds.Username ?? "";
                    SnmpAuthProtocolIndex = (int)creds.AuthProtocol.GetValueOrDefault();
                    SnmpAuthPassword = creds.AuthPassword ?? "";
                    SnmpPrivProtocolIndex = (int)creds.PrivProtocol.GetValueOrDefault();
                    SnmpPrivPassword = creds.PrivPassword ?? "";
                    }
                    finally
                    {
                        _isLoadingSnmpSettings = false;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load SNMP settings");
            }
        }
        #endregion

        #region Device Integration Settings

        [ObservableProperty]
        private bool _isOvrCEnabled;

        [ObservableProperty]
        private string _ovrCUsername = "";

        [ObservableProperty]
        private string _ovrCPassword = "";

        [ObservableProperty]
        private string _ovrCConnectionStatus = "";

        [ObservableProperty]
        private bool _isTestingOvrCConnection;

        [ObservableProperty]
        private bool _isSavingOvrCCredentials;

        partial void OnIsOvrCEnabledChanged(bool value) => _ovrcSettingsService.IsEnabled = value;

        /// <summary>
        /// Asks whether credentials exist off the UI thread. The username itself is fetched inside
        /// the UI-thread callback, so the username, placeholder and status are set together there.
        /// A failure is only logged.
        /// </summary>
        private async Task LoadOvrCSettingsAsync()
        {
            try
            {
                await _ovrcSettingsService.LoadAsync().ConfigureAwait(false);
                var hasCredentials = await _ovrcSettingsService.HasCredentialsAsync().ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    IsOvrCEnabled = _ovrcSettingsService.IsEnabled;

                    if (hasCredentials)
                    {
                        var username = await _ovrcSettingsService.GetUsernameAsync();
                        OvrCUsername = !string.IsNullOrEmpty(username) ? username : "";
                        OvrCPassword = hasCredentials ? "********" : "";
                        OvrCConnectionStatus = "Credentials configured";
                    }
                    else
                    {
                        OvrCUsername = "";
                        OvrCPassword = "";
                        OvrCConnectionStatus = "";
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load OvrC settings");
            }
        }

        [RelayCommand]
        private async Task TestOvrCConnectionAsync()
        {
            // Re-entry guard. The flag is set before the first await and cleared in the finally
            // block.
            if (IsTestingOvrCConnection) return;

            IsTestingOvrCConnection = true;
            OvrCConnectionStatus = "Testing connection...";

            try
            {
                // Save credentials first
                if (!string.IsNullOrEmpty(OvrCUsername) && !string.IsNullOrEmpty(OvrCPassword) && OvrCPassword != "********")
                {
                    // Only a newly typed password is saved before the test. While the placeholder
                    // is shown, the test uses whatever credentials are already stored.
                    await _ovrcSettingsService.SaveCredentialsAsync(OvrCUsername, OvrCPassword).ConfigureAwait(false);
                }

                // Test connection
                var (success, error) = await _ovrcManager.TestConnectionAsync().ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (success)
                    {
                        OvrCConnectionStatus = "Connection successful!";
                    }
                    else
                    {
                        OvrCConnectionStatus = $"Connection failed: {error}";
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to test OvrC connection");
                OvrCConnectionStatus = $"Error: {ex.Message}";
            }
            finally
            {
                IsTestingOvrCConnection = false;
            }
        }

        [RelayCommand]
        private async Task SaveOvrCCredentialsAsync()
        {
            // The username check comes first. The early returns below still pass through the
            // finally block, which clears the busy flag.
            if (IsSavingOvrCCredentials) return;

            IsSavingOvrCCredentials = true;
            OvrCConnectionStatus = "Saving...";

            try
            {
                if (string.IsNullOrEmpty(OvrCUsername))
                {
                    OvrCConnectionStatus = "Username is required";
                    return;
                }

                // Without a typed password the username is saved with the stored password.
                if (string.IsNullOrEmpty(OvrCPassword) || OvrCPassword == "********")
                {
                    // Check if we already have credentials
                    var hasCredentials = await _ovrcSettingsService.HasCredentialsAsync().ConfigureAwait(false);
                    // An empty or placeholder password means "keep the stored one". With nothing
                    // stored there is no password to keep, so the save stops with a message.
                    if (!hasCredentials)
                    {
                        OvrCConnectionStatus = "Password is required";
                        return;
                    }

                    // Re-saves the stored password under the current username. This covers
                    // changing only the username while the placeholder is shown.
                    var storedPassword = await _ovrcSettingsService.GetPasswordAsync().ConfigureAwait(false);
                    await _ovrcSettingsService.SaveCredentialsAsync(OvrCUsername, storedPassword!).ConfigureAwait(false);
                    OvrCConnectionStatus = "Credentials saved";
                    return;
                }

                await _ovrcSettingsService.SaveCredentialsAsync(OvrCUsername, OvrCPassword).ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Masking after the save makes a later save or test take the stored-password
                    // path instead of saving again.
                    OvrCPassword = "********";
                    OvrCConnectionStatus = "Credentials saved";
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save OvrC credentials");
                OvrCConnectionStatus = $"Error: {ex.Message}";
            }
            finally
            {
                IsSavingOvrCCredentials = false;
            }
        }
        #endregion

        #region Firewall Settings

        [ObservableProperty]
        private bool _isFirewallEnabled;
        // The remaining firewall properties and commands are in
        // SettingsViewModel.WebUI.cs

        #endregion

        #region Google Sheets and Export Settings

        [ObservableProperty]
        private bool _isGoogleSheetsEnabled;

        [ObservableProperty]
        private bool _isGoogleSheetsConnected;

        [ObservableProperty]
        private string _googleSheetsConnectionStatus = "";

        [ObservableProperty]
        private bool _isConnectingGoogleSheets;

        /// <summary>
        /// Source for the connect attempt in progress, or null when none is running.
        /// CancelGoogleSheetsConnection cancels through it.
        /// </summary>
        private CancellationTokenSource? _googleAuthCts;

        partial void OnIsGoogleSheetsEnabledChanged(bool value) => _documentationSettingsService.IsEnabled = value;

        private async Task LoadGoogleSheetsSettingsAsync()
        {
            try
            {
                await _documentationSettingsService.LoadAsync().ConfigureAwait(false);
                var isConnected = await _googleSheetsAuthService.HasValidTokenAsync().ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsGoogleSheetsEnabled = _documentationSettingsService.IsEnabled;
                    IsGoogleSheetsConnected = isConnected;
                    GoogleSheetsConnectionStatus = isConnected ? "Connected to Google" : "";
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load Google Sheets settings");
            }
        }

        [RelayCommand]
        private async Task ConnectGoogleSheetsAsync()
        {
            if (IsConnectingGoogleSheets) return;

            IsConnectingGoogleSheets = true;
            GoogleSheetsConnectionStatus = "Connecting...";
            // Each attempt owns its source. Example: connect A, cancel, then connect B, which
            // replaces the field. When A finishes, its finally block sees a different source,
            // leaves B's busy flag and field alone, and disposes only its own source.
            var cts = new CancellationTokenSource();
            _googleAuthCts = cts;

            try
            {
                var success = await _googleSheetsAuthService.AuthenticateAsync(cts.Token).ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Authentication can return normally after a cancel, so the token is checked
                    // here instead of relying on an exception.
                    if (cts.IsCancellationRequested)
                    {
                        GoogleSheetsConnectionStatus = "Cancelled";
                    }
                    else
                    {
                        IsGoogleSheetsConnected = success;
                        GoogleSheetsConnectionStatus = success ? "Connected to Google!" : "Authentication failed";
                    }
                });
            }
            catch (OperationCanceledException)
            {
                GoogleSheetsConnectionStatus = "Cancelled";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to connect to Google Sheets");
                GoogleSheetsConnectionStatus = $"Error: {ex.Message}";
            }
            finally
            {
                // The source is cleared before it is disposed so the ?. calls elsewhere see null,
                // never a disposed source. A newer connect keeps its own source and busy flag.
                if (_googleAuthCts == cts)
                {
                    IsConnectingGoogleSheets = false;
                    _googleAuthCts = null;
                }
                cts.Dispose();
            }
        }

        [RelayCommand]
        private void CancelGoogleSheetsConnection()
        {
            // IsConnectingGoogleSheets is cleared at once for the UI. The running connect clears
            // it again in its finally block unless a newer connect has started.
            _googleAuthCts?.Cancel();
            IsConnectingGoogleSheets = false;
            GoogleSheetsConnectionStatus = "Cancelled";
        }

        /// <summary>
        /// Has no busy flag or progress status. On failure the error is only logged, and the
        /// connected state and status stay as they were.
        /// </summary>
        [RelayCommand]
        private async Task DisconnectGoogleSheetsAsync()
        {
            try
            {
                await _googleSheetsAuthService.SignOutAsync().ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsGoogleSheetsConnected = false;
                    GoogleSheetsConnectionStatus = "Disconnected";
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to disconnect from Google Sheets");
            }
        }

        #endregion

        /// <summary>
        /// The six loads start in this order but are not awaited, so they run concurrently. Each
        /// one catches and logs its own failures.
        /// </summary>
        public SettingsViewModel(
            IMacVendorUpdateService macVendorUpdateService,
            IMacVendorService vendorService,
            IAppleDbUpdateService appleDbUpdateService,
            IUpdateService appUpdateService,
            ISnmpSettingsService snmpSettingsService,
            IOvrCSettingsService ovrcSettingsService,
            IOvrCIntegrationManager ovrcManager,
            IFirewallSettingsService firewallSettingsService,
            IFirewallIntegrationManager firewallManager,
            GoogleSheetsAuthService googleSheetsAuthService,
            IDocumentationSettingsService documentationSettingsService,
            IDeviceRepository deviceRepository,
            ILogger<SettingsViewModel> logger)
        {
            _macVendorUpdateService = macVendorUpdateService;
            _vendorService = vendorService;
            _appleDbUpdateService = appleDbUpdateService;
            _appUpdateService = appUpdateService;
            _snmpSettingsService = snmpSettingsService;
            _ovrcSettingsService = ovrcSettingsService;
            _ovrcManager = ovrcManager;
            _firewallSettingsService = firewallSettingsService;
            _firewallManager = firewallManager;
            _googleSheetsAuthService = googleSheetsAuthService;
            _documentationSettingsService = documentationSettingsService;
            _deviceRepository = deviceRepository;
            _logger = logger;

            _ = LoadDatabaseInfoAsync();
            _ = LoadSnmpSettingsAsync();
            _ = LoadOvrCSettingsAsync();
            _ = LoadFirewallSettingsAsync();
            _ = LoadGoogleSheetsSettingsAsync();
            _ = LoadDetectedFirewallsAsync();
        }

        /// <summary>
        /// Both databases are read in one try block, so a failure reading the MAC vendor info also
        /// skips the Apple part. Timestamps are converted to local time and shown as abbreviated
        /// month, day, year and 12-hour time. Counts use N0 grouping, so 1234567 shows as
        /// "1,234,567 records" in an English culture.
        /// </summary>
        private async Task LoadDatabaseInfoAsync()
        {
            try
            {
                // MAC Vendor database info
                var macInfo = await _macVendorUpdateService.GetDatabaseInfoAsync().ConfigureAwait(false);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    LastCheckedText = macInfo.LastChecked.HasValue
                        ? macInfo.LastChecked.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt")
                        : "Never";

                    LastDownloadedText = macInfo.LastDownloaded.HasValue
                        ? macInfo.LastDownloaded.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt")
                        : "Using embedded database";

                    // A count of zero or less shows the fixed embedded-database text instead of a
                    // number.
                    RecordCountText = macInfo.RecordCount > 0
                        ? $"{macInfo.RecordCount:N0} records"
                        : "~55,000 records (embedded)";
                });

                // Apple database info
                var appleInfo = await _appleDbUpdateService.GetDatabaseInfoAsync().ConfigureAwait(false);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AppleLastCheckedText = appleInfo.LastChecked.HasValue
                        ? appleInfo.LastChecked.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt")
                        : "Never";

                    AppleLastDownloadedText = appleInfo.LastDownloaded.HasValue
                        ? appleInfo.LastDownloaded.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt")
                        : "Not downloaded";

                    // Unlike the MAC vendor database, a zero count here shows "0 records", with no
                    // embedded fallback text.
                    AppleRecordCountText = appleInfo.RecordCount > 0
                        ? $"{appleInfo.RecordCount:N0} records"
                        : "0 records";
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load database info");
            }
        }

        [RelayCommand]
        private async Task CheckForUpdatesAsync()
        {
            // Refuses to start while a download of the same database is running;
            // DownloadUpdateAsync applies the same check the other way round.
            if (IsCheckingForUpdates || IsDownloading) return;

            IsCheckingForUpdates = true;
            UpdateStatusText = "Checking for updates...";
            IsUpdateAvailable = false;

            try
            {
                // The manual check passes forceCheck: true. A result not listed in the switch
                // below leaves the status empty.
                var result = await _macVendorUpdateService.CheckForUpdatesAsync(forceCheck: true).ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateStatusText = result switch
                    {
                        UpdateCheckResult.UpdateAvailable => "Update available!",
                        UpdateCheckResult.UpToDate => "Database is up to date",
                        UpdateCheckResult.AlreadyCheckedToday => "Already checked today",
                        UpdateCheckResult.CheckFailed => "Failed to check for updates",
                        _ => ""
                    };
                    IsUpdateAvailable = result == UpdateCheckResult.UpdateAvailable;
                });

                // Refreshes the displayed dates and count after the check. It is awaited outside
                // the UI-thread callback.
                await LoadDatabaseInfoAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check for updates");
                UpdateStatusText = "Error checking for updates";
            }
            finally
            {
                IsCheckingForUpdates = false;
            }
        }

        [RelayCommand]
        private async Task DownloadUpdateAsync()
        {
            if (IsDownloading || IsCheckingForUpdates) return;

            IsDownloading = true;
            UpdateStatusText = "Downloading update...";

            try
            {
                var result = await _macVendorUpdateService.DownloadUpdateAsync().ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // On success, the lookup service is told to reload its database inside this
                    // UI-thread callback, before the info below is refreshed.
                    if (result.Success)
                    {
                        UpdateStatusText = $"Updated! {result.RecordCount:N0} records";
                        IsUpdateAvailable = false;

                        // Reload the vendor database
                        _vendorService.ReloadDatabase();
                    }
                    else
                    {
                        UpdateStatusText = $"Download failed: {result.Error}";
                    }
                });

                await LoadDatabaseInfoAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download update");
                UpdateStatusText = "Error downloading update";
            }
            finally
            {
                IsDownloading = false;
            }
        }

        [RelayCommand]
        private async Task CheckAppleUpdatesAsync()
        {
            if (IsCheckingAppleUpdates || IsDownloadingApple) return;

            IsCheckingAppleUpdates = true;
            AppleUpdateStatusText = "Checking for updates...";
            IsAppleUpdateAvailable = false;

            try
            {
                // Same flow as CheckForUpdatesAsync, using the Apple database's own result enum
                // and status text.
                var result = await _appleDbUpdateService.CheckForUpdatesAsync(forceCheck: true).ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AppleUpdateStatusText = result switch
                    {
                        AppleUpdateCheckResult.UpdateAvailable => "Update available!",
                        AppleUpdateCheckResult.UpToDate => "Database is up to date",
                        AppleUpdateCheckResult.AlreadyCheckedToday => "Already checked today",
                        AppleUpdateCheckResult.CheckFailed => "Failed to check for updates",
                        _ => ""
                    };
                    IsAppleUpdateAvailable = result == AppleUpdateCheckResult.UpdateAvailable;
                });

                await LoadDatabaseInfoAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check for Apple updates");
                AppleUpdateStatusText = "Error checking for updates";
            }
            finally
            {
                IsCheckingAppleUpdates = false;
            }
        }

        /// <summary>
        /// Same flow as DownloadUpdateAsync, but with no lookup-service reload after success.
        /// </summary>
        [RelayCommand]
        private async Task DownloadAppleUpdateAsync()
        {
            if (IsDownloadingApple || IsCheckingAppleUpdates) return;

            IsDownloadingApple = true;
            AppleUpdateStatusText = "Downloading update...";

            try
            {
                var result = await _appleDbUpdateService.DownloadUpdateAsync().ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (result.Success)
                    {
                        AppleUpdateStatusText = $"Updated! {result.RecordCount:N0} records";
                        IsAppleUpdateAvailable = false;
                    }
                    else
                    {
                        AppleUpdateStatusText = $"Download failed: {result.Error}";
                    }
                });

                await LoadDatabaseInfoAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download Apple update");
                AppleUpdateStatusText = "Error downloading update";
            }
            finally
            {
                IsDownloadingApple = false;
            }
        }

        bool CanCheckForAppUpdates() => !IsCheckingForAppUpdates && !IsDownloadingAppUpdate;

        [RelayCommand(CanExecute = nameof(CanCheckForAppUpdates))]
        private async Task CheckForAppUpdatesAsync()
        {
            // There is no busy-flag early return here; the command's CanExecute method provides
            // the guard instead.
            IsCheckingForAppUpdates = true;
            AppUpdateCheckStatus = "Checking for updates...";

            try
            {
                await _appUpdateService.CheckForUpdatesAsync().ConfigureAwait(false);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_appUpdateService.IsUpdateAvailable && _appUpdateService.LatestAvailableUpdate is not null)
                    {
                        var version = _appUpdateService.LatestAvailableUpdate.AvailableVersion;
                        AppUpdateCheckStatus = $"Update available: v{version.Major}.{version.Minor}.{version.Build}";
                        IsAppUpdateAvailable = true;
                        // A newly found update clears any earlier ready state, so
                        // CanDownloadAppUpdate allows a download again.
                        IsAppUpdateReady = false;
                    }
                    else
                    {
                        AppUpdateCheckStatus = "You're up to date";
                        IsAppUpdateAvailable = false;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Manual app update check failed");
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AppUpdateCheckStatus = "Check failed. Please try again.";
                });
            }
            finally
            {
                IsCheckingForAppUpdates = false;
            }
        }

        /// <summary>
        /// A download is allowed only when an update has been found, none is downloading and none
        /// is marked ready.
        /// </summary>
        bool CanDownloadAppUpdate() => IsAppUpdateAvailable && !IsDownloadingAppUpdate && !IsAppUpdateReady;

        [RelayCommand(CanExecute = nameof(CanDownloadAppUpdate))]
        private async Task DownloadAppUpdateAsync()
        {
            // Setting this flag first disables both app-update commands through their CanExecute
            // methods for the whole download.
            IsDownloadingAppUpdate = true;
            AppDownloadProgress = 0;
            AppUpdateCheckStatus = "Downloading update...";

            try
            {
                // The progress callback posts each report to the UI thread, so progress and status
                // text change only there.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    // Post progress update to UI thread
                    Dispatcher.UIThread.Post(() =>
                    {
                        AppDownloadProgress = p.PercentComplete;
                        AppUpdateCheckStatus = $"Downloading... {p.PercentComplete}%";
                    });
                });

                await _appUpdateService.DownloadUpdateAsync(progress).ConfigureAwait(false);

                // Auto-apply after download
                try
                {
                    // If this call does not throw, the update is applied and the app restarts. An
                    // InvalidOperationException is treated as auto-install being unavailable, and
                    // any other exception is shown in the status. Only download failures reach the
                    // outer catch.
                    _appUpdateService.ApplyUpdateAndRestart();
                }
                catch (InvalidOperationException)
                {
                    // Auto-install not available
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        AppUpdateCheckStatus = "Update downloaded, but auto-install not available. Please download the installer from GitHub.";
                        // Clearing availability makes CanDownloadAppUpdate false, so the same
                        // update cannot be downloaded again from this screen.
                        IsAppUpdateAvailable = false;
                    });
                }
                catch (Exception ex)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        AppUpdateCheckStatus = $"Error applying update: {ex.Message}";
                        IsAppUpdateAvailable = false;
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "App update download failed");
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AppUpdateCheckStatus = "Download failed. Please try again.";
                });
            }
            finally
            {
                // Cleared on the UI thread because this setter raises CanExecuteChanged for both
                // app-update commands.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => IsDownloadingAppUpdate = false);
            }
        }
    }
}
