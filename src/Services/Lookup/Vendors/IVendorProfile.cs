using Perceptron.Models;
namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Interface for vendor-specific device handling profiles
/// </summary>
public interface IVendorProfile
{
    /// <summary>
    /// Vendor name this profile handles
    /// </summary>
    string VendorName { get; }

    /// <summary>
    /// Priority for matching (higher = more specific, checked first)
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Check if this profile should handle the given device
    /// </summary>
    bool Matches(string vendor, string services, IReadOnlyDictionary<string, string> mdnsProperties);

    /// <summary>
    /// Perform vendor-specific device detection and enrichment
    /// </summary>
    Task<VendorDeviceInfo> EnrichAsync(
        string ipAddress,
        Device device,
        IReadOnlyDictionary<string, string> mdnsProperties = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get vendor-specific device URLs
    /// </summary>
    IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts);
}
