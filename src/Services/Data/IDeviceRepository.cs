using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Interface for device and scan session data access operations.
/// </summary>
public interface IDeviceRepository
{
    #region Device Operations

    /// <summary>
    /// Retrieves all devices from the database.
    /// </summary>
    /// <returns>Collection of all devices.</returns>
    Task<IEnumerable<DeviceEntity>> GetAllDevicesAsync();

    /// <summary>
    /// Retrieves a device by its MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address to search for.</param>
    /// <returns>Device entity if found, null otherwise.</returns>
    Task<DeviceEntity?> GetDeviceByMacAsync(string macAddress);

    /// <summary>
    /// Retrieves a device by its database ID.
    /// </summary>
    /// <param name="id">Device database ID.</param>
    /// <returns>Device entity if found, null otherwise.</returns>
    Task<DeviceEntity?> GetDeviceByIdAsync(int id);

    /// <summary>
    /// Inserts or updates a device based on MAC address.
    /// </summary>
    /// <param name="device">Device entity to insert or update.</param>
    /// <returns>Number of rows affected.</returns>
    Task<int> UpsertDeviceAsync(DeviceEntity device);

    /// <summary>
    /// Deletes a device by its database ID.
    /// </summary>
    /// <param name="id">Device database ID to delete.</param>
    Task DeleteDeviceAsync(int id);

    /// <summary>
    /// Deletes all devices from the database.
    /// </summary>
    Task DeleteAllDevicesAsync();

    #endregion

    #region ScanSession Operations

    /// <summary>
    /// Creates a new scan session record.
    /// </summary>
    /// <param name="session">Scan session to create.</param>
    /// <returns>Database ID of the created session.</returns>
    Task<int> CreateScanSessionAsync(ScanSession session);

    /// <summary>
    /// Updates an existing scan session record.
    /// </summary>
    /// <param name="session">Scan session to update.</param>
    Task UpdateScanSessionAsync(ScanSession session);

    /// <summary>
    /// Retrieves the most recent scan session.
    /// </summary>
    /// <returns>Latest scan session or null if none exists.</returns>
    Task<ScanSession?> GetLatestScanSessionAsync();

    #endregion
}
