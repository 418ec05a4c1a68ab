using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for managing SNMP settings and credentials.
/// </summary>
public interface ISnmpSettingsService
{
    /// <summary>
    /// Whether SNMP polling is enabled.
    /// </summary>
    bool IsSnmpEnabled { get; set; }

    /// <summary>
    /// Whether to auto-discover switch ports during scan.
    /// </summary>
    bool AutoDiscoverSwitchPorts { get; set; }

    /// <summary>
    /// Gets the default credential set.
    /// </summary>
    SnmpCredentials? GetDefaultCredentials();

    /// <summary>
    /// Gets all configured credential sets.
    /// </summary>
    Task<List<SnmpCredentials>> GetAllCredentialsAsync();

    /// <summary>
    /// Saves a credential set.
    /// </summary>
    Task SaveCredentialsAsync(SnmpCredentials credentials);

    /// <summary>
    /// Sets a credential set as the default.
    /// </summary>
    Task SetDefaultCredentialsAsync(int id);

    /// <summary>
    /// Deletes a credential set.
    /// </summary>
    Task DeleteCredentialsAsync(int id);

    /// <summary>
    /// Loads settings from persistent storage.
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Saves settings to persistent storage.
    /// </summary>
    Task SaveAsync();
}
