using Perceptron.Models;
namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Manager for vendor-specific device handling profiles
/// </summary>
public interface IVendorProfileManager
{
    /// <summary>
    /// Get matching profile for device (returns BasicProfile if none match)
    /// </summary>
    IVendorProfile GetMatchingProfile(Device device, IReadOnlyDictionary<string, string> mdnsProperties = null);

    /// <summary>
    /// Enrich device using matching vendor profile
    /// </summary>
    Task<VendorDeviceInfo> EnrichDeviceAsync(
        Device device,
        IReadOnlyDictionary<string, string> mdnsProperties = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get vendor-specific URLs for device using matching profile
    /// </summary>
    IEnumerable<DeviceUrl> GetVendorUrls(Device device, IReadOnlySet<int> openPorts);
}
