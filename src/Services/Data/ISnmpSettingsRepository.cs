using System.Threading.Tasks;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for SNMP settings persistence.
/// SNMP credentials are stored in CredentialStore, this handles non-sensitive settings.
/// </summary>
public interface ISnmpSettingsRepository
{
    /// <summary>
    /// Gets a string setting value.
    /// </summary>
    Task<string?> GetStringAsync(string key);

    /// <summary>
    /// Gets a boolean setting with default value.
    /// </summary>
    Task<bool> GetBoolAsync(string key, bool defaultValue = false);

    /// <summary>
    /// Sets a string setting value.
    /// </summary>
    Task SetStringAsync(string key, string value);

    /// <summary>
    /// Sets a boolean setting value.
    /// </summary>
    Task SetBoolAsync(string key, bool value);
}
