using Perceptron.Models;

namespace Perceptron.Services.OvrC;

/// <summary>
/// Service for managing OvrC devices.
/// </summary>
public interface IOvrCDeviceService
{
    /// <summary>
    /// Raised when a device is discovered.
    /// </summary>
    event EventHandler<OvrCDevice> OnDeviceDiscovered;

    /// <summary>
    /// Raised when an error occurs during sync.
    /// </summary>
    event EventHandler<string> OnError;

    /// <summary>
    /// Gets all locations from OvrC.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of locations</returns>
    Task<List<OvrCLocation>> GetLocationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets all devices in a location.
    /// </summary>
    /// <param name="locationId">Location ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of devices</returns>
    Task<List<OvrCDevice>> GetDevicesByLocationAsync(string locationId, CancellationToken ct = default);

    /// <summary>
    /// Gets all devices across all locations.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of all devices</returns>
    Task<List<OvrCDevice>> GetAllDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets a specific device by ID.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Device if found, null otherwise</returns>
    Task<OvrCDevice?> GetDeviceByIdAsync(string deviceId, CancellationToken ct = default);

    /// <summary>
    /// Finds a device by MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address (any format)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Device if found, null otherwise</returns>
    Task<OvrCDevice?> FindDeviceByMacAsync(string macAddress, CancellationToken ct = default);

    /// <summary>
    /// Finds a device by IP address.
    /// </summary>
    /// <param name="ipAddress">IP address</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Device if found, null otherwise</returns>
    Task<OvrCDevice?> FindDeviceByIpAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>
    /// Gets all devices that have outlets.
    /// Queries all devices once and filters by those with associated outlets.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of devices with outlets</returns>
    Task<List<OvrCDevice>> GetOutletDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Renames a device in OvrC via IPv6 resource API.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="newName">New device name</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if rename succeeded</returns>
    Task<bool> RenameDeviceAsync(string deviceId, string newName, CancellationToken ct = default);
    /// <summary>
    /// Clears the cached search origin, forcing re-discovery on next query.
    /// Called when full fetch fails to prepare for origin refresh.
    /// </summary>
    void ClearCachedSearchOrigin();
}
