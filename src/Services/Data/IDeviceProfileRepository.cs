using System.Collections.Generic;
using System.Threading.Tasks;
using Perceptron.Models.IPAM;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for device profile persistence.
/// </summary>
public interface IDeviceProfileRepository
{
    /// <summary>
    /// Gets all device profiles, including disabled ones.
    /// </summary>
    Task<List<DeviceProfile>> GetAllAsync();

    /// <summary>
    /// Gets a device profile by ID with rules and tags loaded.
    /// </summary>
    Task<DeviceProfile?> GetByIdAsync(int id);

    /// <summary>
    /// Gets a device profile by name.
    /// </summary>
    Task<DeviceProfile?> GetByNameAsync(string name);

    /// <summary>
    /// Gets all active profiles sorted by priority (highest first).
    /// </summary>
    Task<List<DeviceProfile>> GetActiveByPriorityAsync();

    /// <summary>
    /// Inserts a new device profile.
    /// </summary>
    /// <param name="profile">Profile to insert.</param>
    /// <returns>The ID of the inserted profile.</returns>
    Task<int> InsertAsync(DeviceProfile profile);

    /// <summary>
    /// Updates an existing device profile.
    /// </summary>
    /// <param name="profile">Profile to update.</param>
    Task UpdateAsync(DeviceProfile profile);

    /// <summary>
    /// Deletes a device profile by ID.
    /// </summary>
    /// <param name="id">Profile ID to delete.</param>
    Task DeleteAsync(int id);

    /// <summary>
    /// Checks if a profile with the specified name already exists.
    /// </summary>
    /// <param name="name">Name to check.</param>
    /// <returns>True if a profile with this name exists.</returns>
    Task<bool> ExistsByNameAsync(string name);
}
