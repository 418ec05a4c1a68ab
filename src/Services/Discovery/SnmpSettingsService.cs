/*
 * Holds the SNMP settings in memory and writes changes through to two repositories: the two
 * boolean flags go to the key-value settings store, and the credential records go to the
 * credentials store, with the default credential cached. LoadAsync fills the cache, and only
 * GetAllCredentialsAsync triggers it on its own. Until LoadAsync has run, IsSnmpEnabled reads
 * false and GetDefaultCredentials returns the built-in default.
 */
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Data;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for managing SNMP settings with persistence.
/// </summary>
public class SnmpSettingsService : ISnmpSettingsService
{
    private readonly ISnmpCredentialsRepository _credentialsRepository;
    private readonly ISnmpSettingsRepository _settingsRepository;
    private readonly ILogger<SnmpSettingsService> _logger;

    // Cached settings
    private bool _isSnmpEnabled;
    private bool _autoDiscoverSwitchPorts;
    private SnmpCredentials? _defaultCredentials;
    /// <summary>
    /// This is set even when loading fails, so EnsureLoadedAsync never retries a failed load.
    /// </summary>
    private bool _isLoaded;

    public SnmpSettingsService(
        ISnmpCredentialsRepository credentialsRepository,
        ISnmpSettingsRepository settingsRepository,
        ILogger<SnmpSettingsService> logger)
    {
        _credentialsRepository = credentialsRepository;
        _settingsRepository = settingsRepository;
        _logger = logger;
    }

    public bool IsSnmpEnabled
    {
        get => _isSnmpEnabled;
        set
        {
            // Only a real change triggers a save. The save is not awaited, and SaveAsync catches
            // and logs its own errors. Each save writes both flags with their current values.
            if (_isSnmpEnabled != value)
            {
                _isSnmpEnabled = value;
                _ = SaveAsync(); // Fire and forget
            }
        }
    }

    public bool AutoDiscoverSwitchPorts
    {
        get => _autoDiscoverSwitchPorts;
        set
        {
            if (_autoDiscoverSwitchPorts != value)
            {
                _autoDiscoverSwitchPorts = value;
                _ = SaveAsync(); // Fire and forget
            }
        }
    }

    public SnmpCredentials GetDefaultCredentials()
    {
        // Before loading, or while no default is cached, each call returns a new
        // SnmpCredentials.CreateDefault instance.
        return _defaultCredentials ?? SnmpCredentials.CreateDefault();
    }

    public async Task<List<SnmpCredentials>> GetAllCredentialsAsync()
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        return await _credentialsRepository.GetAllAsync().ConfigureAwait(false);
    }

    public async Task SaveCredentialsAsync(SnmpCredentials credentials)
    {
        await _credentialsRepository.UpsertAsync(credentials).ConfigureAwait(false);

        // Update cached default if this is the default
        if (credentials.IsDefault)
        {
            // Saving a record that is not marked default leaves the cached default unchanged.
            _defaultCredentials = credentials;
        }
    }

    public async Task SetDefaultCredentialsAsync(int id)
    {
        await _credentialsRepository.SetDefaultAsync(id).ConfigureAwait(false);

        // Reload default
        var defaultCreds = await _credentialsRepository.GetByIdAsync(id).ConfigureAwait(false);
        // After SetDefaultAsync, the cache is reread from the repository, so it holds the stored
        // record.
        _defaultCredentials = defaultCreds;
    }

    public async Task DeleteCredentialsAsync(int id)
    {
        await _credentialsRepository.DeleteAsync(id).ConfigureAwait(false);

        // Reload default if deleted
        if (_defaultCredentials?.Id == id)
        {
            // A reload happens only when the deleted record is the cached default; it picks
            // whichever record the repository now reports as default.
            var defaultCreds = await _credentialsRepository.GetDefaultAsync().ConfigureAwait(false);
            _defaultCredentials = defaultCreds;
        }
    }

    public async Task LoadAsync()
    {
        try
        {
            _isSnmpEnabled = await _settingsRepository.GetBoolAsync("IsSnmpEnabled", false).ConfigureAwait(false);
            _autoDiscoverSwitchPorts = await _settingsRepository.GetBoolAsync("AutoDiscoverSwitchPorts", false).ConfigureAwait(false);

            _defaultCredentials = await _credentialsRepository.GetDefaultAsync().ConfigureAwait(false);

            _isLoaded = true;

            _logger.LogDebug("SNMP settings loaded: Enabled={Enabled}, AutoDiscover={AutoDiscover}",
                _isSnmpEnabled, _autoDiscoverSwitchPorts);
        }
        catch (Exception ex)
        {
            // Both flags fall back to false here, while the cached default credentials keep
            // whatever value they already held.
            _logger.LogWarning(ex, "Failed to load SNMP settings, using defaults");
            _isSnmpEnabled = false;
            _autoDiscoverSwitchPorts = false;
            _isLoaded = true;
        }
    }

    public async Task SaveAsync()
    {
        try
        {
            await _settingsRepository.SetBoolAsync("IsSnmpEnabled", _isSnmpEnabled).ConfigureAwait(false);
            await _settingsRepository.SetBoolAsync("AutoDiscoverSwitchPorts", _autoDiscoverSwitchPorts).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save SNMP settings");
        }
    }

    private async Task EnsureLoadedAsync()
    {
        if (!_isLoaded)
        {
            await LoadAsync().ConfigureAwait(false);
        }
    }
}
