using Perceptron.Models;
using Perceptron.Models.IPAM;

namespace Perceptron.Services.IPAM;

/// <summary>
/// Service for managing device profiles and matching devices to profiles.
/// </summary>
public interface IDeviceProfileService
{
    /// <summary>
    /// Event raised when device profiles are modified.
    /// </summary>
    event EventHandler ProfilesChanged;

    /// <summary>
    /// Gets all device profiles.
    /// </summary>
    Task<List<DeviceProfile>> GetAllProfilesAsync();

    /// <summary>
    /// Gets a profile by its database ID.
    /// </summary>
    Task<DeviceProfile> GetProfileByIdAsync(int id);

    /// <summary>
    /// Gets a profile by its unique name.
    /// </summary>
    Task<DeviceProfile> GetProfileByNameAsync(string name);

    /// <summary>
    /// Saves or updates a device profile.
    /// </summary>
    Task<DeviceProfile> SaveProfileAsync(DeviceProfile profile);

    /// <summary>
    /// Deletes a profile. Only user-created profiles can be deleted.
    /// </summary>
    Task DeleteProfileAsync(int id);

    /// <summary>
    /// Finds the best matching profile for a device.
    /// </summary>
    /// <param name="device">The device to match.</param>
    /// <returns>The best matching profile, or null if no match found.</returns>
    Task<DeviceProfile> MatchDeviceAsync(Device device);

    /// <summary>
    /// Finds the best matching profile based on device attributes.
    /// </summary>
    /// <param name="vendor">Device vendor name.</param>
    /// <param name="model">Device model name.</param>
    /// <param name="deviceType">Device type.</param>
    /// <param name="mdnsServices">CSV of mDNS service types.</param>
    /// <param name="openPorts">List of open port numbers (excluding dynamic ports).</param>
    /// <returns>The best matching profile, or null if no match found.</returns>
    Task<DeviceProfile> MatchDeviceAsync(
        string vendor,
        string model,
        string deviceType,
        IEnumerable<string> mdnsServices,
        IEnumerable<int> openPorts);

    /// <summary>
    /// Initializes built-in profiles if they don't exist.
    /// </summary>
    Task InitializeBuiltInProfilesAsync();

    /// <summary>
    /// Loads profiles into memory for faster matching.
    /// </summary>
    Task LoadAsync();
}
