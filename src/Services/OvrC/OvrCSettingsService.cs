using Microsoft.Extensions.Logging;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;

namespace Perceptron.Services.OvrC;

/// <summary>
/// Manages OvrC integration settings.
/// Stores enable state, credentials, sync preferences, and cached location.
/// </summary>
public class OvrCSettingsService : IOvrCSettingsService
{
    /// <summary>
    /// These are keys in the credential store, not values. The get, set, delete and exists calls
    /// must all use the same key for each credential.
    /// </summary>
    private const string UsernameCredential = "OvrC:Username";
    private const string PasswordCredential = "OvrC:Password";

    private readonly IOvrCSettingsRepository _settingsRepository;
    private readonly ICredentialStore _credentialStore;
    private readonly ILogger<OvrCSettingsService> _logger;

    private bool _isEnabled;
    /// <summary>
    /// This is the default until LoadAsync runs. Until then, a setter's save writes these defaults
    /// over any stored values.
    /// </summary>
    private string _baseUrl = "https://api.ovrc.com";
    private bool _syncOnStartup;
    /// <summary>
    /// The value is in minutes and is not range-checked here. Zero or negative values are stored as
    /// given.
    /// </summary>
    private int _autoRefreshIntervalMinutes = 5;
    private string? _cachedLocationId;

    public OvrCSettingsService(
        IOvrCSettingsRepository settingsRepository,
        ICredentialStore credentialStore,
        ILogger<OvrCSettingsService> logger)
    {
        _settingsRepository = settingsRepository;
        _credentialStore = credentialStore;
        _logger = logger;
    }

    /// <summary>
    /// Whether OvrC integration is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Only a real change triggers a save. The save is not awaited, so the setter returns
            // before the write finishes. SaveAsync catches its own exceptions, so the discarded
            // task does not fault.
            if (_isEnabled != value)
            {
                _isEnabled = value;
                // Every save writes all settings, not just this one.
                _ = SaveAsync();
            }
        }
    }

    /// <summary>
    /// OvrC API base URL.
    /// </summary>
    public string BaseUrl
    {
        get => _baseUrl;
        set
        {
            if (_baseUrl != value)
            {
                _baseUrl = value;
                _ = SaveAsync();
            }
        }
    }

    /// <summary>
    /// Whether to sync with OvrC on app startup.
    /// </summary>
    public bool SyncOnStartup
    {
        get => _syncOnStartup;
        set
        {
            if (_syncOnStartup != value)
            {
                _syncOnStartup = value;
                _ = SaveAsync();
            }
        }
    }

    /// <summary>
    /// Auto-refresh interval for device status in minutes.
    /// </summary>
    public int AutoRefreshIntervalMinutes
    {
        get => _autoRefreshIntervalMinutes;
        set
        {
            if (_autoRefreshIntervalMinutes != value)
            {
                _autoRefreshIntervalMinutes = value;
                _ = SaveAsync();
            }
        }
    }

    /// <summary>
    /// Cached OvrC location ID for reuse between syncs.
    /// </summary>
    public string? CachedLocationId
    {
        get => _cachedLocationId;
        set
        {
            if (_cachedLocationId != value)
            {
                _cachedLocationId = value;
                _ = SaveAsync();
            }
        }
    }

    /// <summary>
    /// Gets the stored OvrC username from secure credential storage.
    /// </summary>
    public async Task<string?> GetUsernameAsync()
    {
        return await _credentialStore.GetAsync(UsernameCredential).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the stored OvrC password from secure credential storage.
    /// </summary>
    public async Task<string?> GetPasswordAsync()
    {
        return await _credentialStore.GetAsync(PasswordCredential).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves OvrC credentials to secure storage.
    /// </summary>
    public async Task SaveCredentialsAsync(string username, string password)
    {
        // The username is written before the password. If the password write throws, only the
        // username is stored, and HasCredentialsAsync then reports false.
        await _credentialStore.SetAsync(UsernameCredential, username).ConfigureAwait(false);
        await _credentialStore.SetAsync(PasswordCredential, password).ConfigureAwait(false);
        _logger.LogInformation("OvrC credentials saved");
    }

    /// <summary>
    /// Clears stored OvrC credentials.
    /// </summary>
    public async Task DeleteCredentialsAsync()
    {
        // If deleting the username throws, the password is not deleted.
        await _credentialStore.DeleteAsync(UsernameCredential).ConfigureAwait(false);
        await _credentialStore.DeleteAsync(PasswordCredential).ConfigureAwait(false);
        _logger.LogInformation("OvrC credentials deleted");
    }

    /// <summary>
    /// Whether credentials are stored.
    /// </summary>
    public async Task<bool> HasCredentialsAsync()
    {
        var hasUsername = await _credentialStore.ExistsAsync(UsernameCredential).ConfigureAwait(false);
        var hasPassword = await _credentialStore.ExistsAsync(PasswordCredential).ConfigureAwait(false);
        // A username without a password, or the reverse, counts as no credentials.
        return hasUsername && hasPassword;
    }

    /// <summary>
    /// Loads settings from the database.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // Load assigns the fields directly instead of going through the setters, so loading
            // never triggers a save back to the database.
            _isEnabled = await _settingsRepository.GetBoolAsync("IsEnabled", false).ConfigureAwait(false);

            var url = await _settingsRepository.GetStringAsync("BaseUrl").ConfigureAwait(false);
            // This fallback must match the field initializer, so a missing row and a fresh
            // instance give the same address.
            _baseUrl = url ?? "https://api.ovrc.com";

            _syncOnStartup = await _settingsRepository.GetBoolAsync("SyncOnStartup", false).ConfigureAwait(false);

            _autoRefreshIntervalMinutes = await _settingsRepository.GetIntAsync("AutoRefreshIntervalMinutes", 5).ConfigureAwait(false);

            var locationId = await _settingsRepository.GetStringAsync("CachedLocationId").ConfigureAwait(false);
            _cachedLocationId = string.IsNullOrEmpty(locationId) ? null : locationId;

            var hasCredentials = await HasCredentialsAsync().ConfigureAwait(false);

            _logger.LogInformation(
                "OvrC settings loaded: Enabled={Enabled}, HasCredentials={HasCreds}, SyncOnStartup={Sync}",
                _isEnabled, hasCredentials, _syncOnStartup);
        }
        catch (Exception ex)
        {
            // Only the enable flag and startup sync are reset. Values read before the failure stay
            // loaded, and the rest keep whatever they held before. Either way the integration
            // stays off after a failed load.
            _logger.LogWarning(ex, "Failed to load OvrC settings, using defaults");
            _isEnabled = false;
            _syncOnStartup = false;
        }
    }

    /// <summary>
    /// Saves settings to the database.
    /// </summary>
    public async Task SaveAsync()
    {
        try
        {
            await _settingsRepository.SetBoolAsync("IsEnabled", _isEnabled).ConfigureAwait(false);
            await _settingsRepository.SetStringAsync("BaseUrl", _baseUrl).ConfigureAwait(false);
            await _settingsRepository.SetBoolAsync("SyncOnStartup", _syncOnStartup).ConfigureAwait(false);
            await _settingsRepository.SetIntAsync("AutoRefreshIntervalMinutes", _autoRefreshIntervalMinutes).ConfigureAwait(false);

            // A null or empty location ID is written as an empty string, so clearing it replaces
            // any stored value. LoadAsync reads an empty value back as null.
            await _settingsRepository.SetStringAsync("CachedLocationId", _cachedLocationId ?? string.Empty).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers and setters never see a failed save.
            _logger.LogError(ex, "Failed to save OvrC settings");
        }
    }
}
