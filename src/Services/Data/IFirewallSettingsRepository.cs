using Perceptron.Models.Firewall;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for firewall settings persistence.
/// </summary>
public interface IFirewallSettingsRepository
{
    /// <summary>
    /// Gets all firewall settings.
    /// </summary>
    Task<List<FirewallSettings>> GetAllAsync();

    /// <summary>
    /// Gets a firewall settings by ID.
    /// </summary>
    /// <param name="id">Settings ID.</param>
    Task<FirewallSettings?> GetByIdAsync(int id);

    /// <summary>
    /// Gets the primary (first) firewall settings.
    /// </summary>
    Task<FirewallSettings?> GetPrimaryAsync();

    /// <summary>
    /// Inserts new firewall settings.
    /// </summary>
    /// <param name="settings">Settings to insert.</param>
    /// <returns>ID of inserted settings.</returns>
    Task<int> InsertAsync(FirewallSettings settings);

    /// <summary>
    /// Updates existing firewall settings.
    /// </summary>
    /// <param name="settings">Settings to update.</param>
    Task UpdateAsync(FirewallSettings settings);

    /// <summary>
    /// Deletes firewall settings.
    /// </summary>
    /// <param name="id">Settings ID.</param>
    Task DeleteAsync(int id);
}
