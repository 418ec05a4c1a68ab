using Perceptron.Models.Documentation;

namespace Perceptron.Services.Documentation;

/// <summary>
/// Provider interface for device documentation systems (Google Sheets, etc.).
/// </summary>
public interface IDocumentationProvider
{
    /// <summary>
    /// Gets the provider name (e.g., "Google Sheets").
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Tests the connection to the provider.
    /// </summary>
    Task<bool> TestConnectionAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets all documented devices from the specified sheet profile.
    /// </summary>
    Task<List<DocumentedDevice>> GetDevicesAsync(SheetProfile profile, CancellationToken ct = default);

    /// <summary>
    /// Adds a new device to the specified sheet profile.
    /// </summary>
    Task AddDeviceAsync(SheetProfile profile, DocumentedDevice device, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing device in the specified sheet profile.
    /// </summary>
    Task UpdateDeviceAsync(SheetProfile profile, DocumentedDevice device, CancellationToken ct = default);

    /// <summary>
    /// Syncs devices to the specified sheet profile (replaces all rows with header).
    /// </summary>
    Task<int> SyncDevicesAsync(SheetProfile profile, List<DocumentedDevice> devices, CancellationToken ct = default);

    /// <summary>
    /// Finds a device by MAC address in the specified profile.
    /// </summary>
    Task<DocumentedDevice?> FindByMacAsync(SheetProfile profile, string macAddress, CancellationToken ct = default);
}
