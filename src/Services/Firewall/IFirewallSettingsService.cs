using Perceptron.Models.Firewall;

namespace Perceptron.Services.Firewall;

/// <summary>
/// Service for managing firewall settings.
/// </summary>
public interface IFirewallSettingsService
{
    /// <summary>
    /// Event raised when settings change.
    /// </summary>
    event EventHandler SettingsChanged;

    /// <summary>
    /// Gets all firewall configurations.
    /// </summary>
    Task<List<FirewallSettings>> GetAllAsync();

    /// <summary>
    /// Gets a firewall configuration by ID.
    /// </summary>
    Task<FirewallSettings> GetByIdAsync(int id);

    /// <summary>
    /// Gets the primary firewall configuration.
    /// </summary>
    Task<FirewallSettings> GetPrimaryAsync();

    /// <summary>
    /// Saves or updates a firewall configuration.
    /// </summary>
    Task<FirewallSettings> SaveAsync(FirewallSettings settings);

    /// <summary>
    /// Deletes a firewall configuration.
    /// </summary>
    Task DeleteAsync(int id);

    /// <summary>
    /// Gets the credentials for a firewall (decrypted).
    /// </summary>
    Task<(string? Username, string? Password)> GetCredentialsAsync(int firewallId);

    /// <summary>
    /// Saves encrypted credentials for a firewall.
    /// </summary>
    Task SaveCredentialsAsync(int firewallId, string username, string password);

    /// <summary>
    /// Deletes credentials for a firewall.
    /// </summary>
    Task DeleteCredentialsAsync(int firewallId);

    /// <summary>
    /// Tests the connection to a firewall with the given settings.
    /// </summary>
    Task<(bool Success, string Message)> TestConnectionAsync(FirewallSettings settings, string username, string password);
}
