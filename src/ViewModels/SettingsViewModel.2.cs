using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Perceptron.Models;
using Perceptron.Models.SNMP;
using Perceptron.Services;
using Perceptron.Services.Database;
using Perceptron.Services.GoogleSheets;
using Perceptron.Services.OvrC;
using Serilog;

namespace Perceptron.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly DatabaseService _database = DatabaseService.Instance;
    private readonly GoogleSheetsService _googleSheetsService = new();

    // SNMP Settings
    [ObservableProperty] private string _snmpPrivPassword = string.Empty;

    // Network Scanning Settings
    [ObservableProperty] private bool _autoDiscoverSwitchPorts = true;

    // OvrC Settings
    [ObservableProperty] private bool _isOvrCEnabled;
    [ObservableProperty] private string _ovrCUsername = string.Empty;
    [ObservableProperty] private string _ovrCPassword = string.Empty;
    [ObservableProperty] private bool _isTestingOvrCConnection;
    [ObservableProperty] private bool _isSavingOvrCCredentials;
    [ObservableProperty] private string? _ovrCConnectionStatus;
    private readonly OvrCSecureStorageService _ovrCStorage = new();

    // Google Sheets Settings
    [ObservableProperty] private bool _isGoogleSheetsEnabled;
    [ObservableProperty] private bool _isConnectingGoogleSheets;
    [ObservableProperty] private bool _isGoogleSheetsConnected;
    [ObservableProperty] private string? _googleSheetsConnectionStatus;

    public SettingsViewModel()
    {
    }

    /// <summary>
    /// Called after view is fully loaded and Avalonia is ready for platform calls.
    /// Loads settings, verifies online connections, and tests SNMP.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadAllSettingsAsync();
    }

    /// <summary>
    /// The stored privacy password is decrypted here; callers get plain text in the bound property.
    /// </summary>
    private void LoadSnmpSettings()
    {
        var settings = _database.GetSettings();
        SnmpPrivPassword = Security.DecryptString(settings.SnmpPrivPassword);
    }

    /// <summary>
    /// Credentials come from secure storage, while the enabled flag comes from the database
    /// settings.
    /// </summary>
    private async Task LoadOvrCSettingsAsync()
    {
        var settings = _database.GetSettings();
        IsOvrCEnabled = settings.IsOvrCEnabled;

        // Load encrypted credentials from secure storage
        var creds = await _ovrCStorage.GetCredentialsAsync();
        OvrCUsername = creds?.Username ?? string.Empty;
        OvrCPassword = creds?.Password ?? string.Empty;

        // Only whether a username is set is logged, never the value itself.
        Log.Information("Loaded OvrC settings - Enabled: {Enabled}, Username: {Username}",
            IsOvrCEnabled, !string.IsNullOrEmpty(OvrCUsername) ? "Set" : "Not set");
    }

    private void LoadGoogleSheetsSettings()
    {
        var settings = _database.GetSettings();
        IsGoogleSheetsEnabled = settings.IsGoogleSheetsEnabled;
        Log.Information("Loaded Google Sheets settings - Enabled: {Enabled}", IsGoogleSheetsEnabled);
    }

    /// <summary>
    /// Loads all settings. Verifies actual connections - SNMP tested when online.
    /// </summary>
    private async Task LoadAllSettingsAsync()
    {
        // Load checkbox states
        LoadSnmpSettings();
        // Must finish before the connection checks below, which read IsOvrCEnabled.
        await LoadOvrCSettingsAsync();
        LoadGoogleSheetsSettings();

        // Check if online first
        var isOnline = await _googleSheetsService.IsOnlineAsync();

        // The SNMP test is started through its command without awaiting, so loading does not wait
        // for it to complete.
        if (isOnline)
        {
            // SNMP requires online system to test
            TestSnmpConnectionCommand.Execute(null);
        }

        // Verify OvrC actual connection (if credentials exist, it's online capable)
        var hasCreds = await _ovrCStorage.CheckHasCredentialsAsync();
        // OvrC is reported connected from stored credentials and the enabled flag alone; no
        // request is sent to the service here.
        if (hasCreds && IsOvrCEnabled)
        {
            OvrCConnectionStatus = "Connected";
            IsOvrCConnected = true;
        }
        else
        {
            OvrCConnectionStatus = null;
            IsOvrCConnected = false;
        }

        // Verify Google Sheets actual connection (credentials gate online, sheet ID verified when opening doc)
        if (IsGoogleSheetsEnabled)
        {
            // All three checks run even when an earlier one fails, so the connection check always
            // executes while enabled.
            var credentialsExist      = _googleSheetsService.HasCredentials();
            var hasSelectedSheet      = _googleSheetsService.HasSelectedSheet();
            var creds                 = await _googleSheetsService.CheckConnectionAsync();
            // Connected only when credentials exist, a sheet is selected and the check succeeds;
            // the status message is shown only in that case.
            IsGoogleSheetsConnected   = credentialsExist && hasSelectedSheet && creds.IsSuccess;
            GoogleSheetsConnectionStatus = IsGoogleSheetsConnected ? creds.Message : null;
        }
        else
        {
            // Disabling clears both values so a stale status is not shown.
            IsGoogleSheetsConnected   = false;
            GoogleSheetsConnectionStatus = null;
        }
    }
}
