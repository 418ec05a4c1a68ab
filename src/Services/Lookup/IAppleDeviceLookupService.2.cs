using Perceptron.Models;

namespace Perceptron.Services.Lookup;
/// <summary>
/// Service for looking up Apple device details from identifier database
/// </summary>
public interface IAppleDeviceLookupService
{
    /// <summary>
    /// Looks up device information by model identifier
    /// </summary>
    /// <param name="modelIdentifier">The model identifier (e.g., "iPhone 17 Pro Max", "MacBookPro18,1")</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>AppleDeviceEntry if found, null otherwise</returns>
    Task<AppleDeviceEntry> LookupModelAsync(string modelIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extracts model identifier from device properties (SSDP, mDNS, etc.)
    /// </summary>
    /// <param name="properties">Device properties dictionary</param>
    /// <returns>Model identifier if found, null otherwise</returns>
    string ExtractModelIdentifier(IReadOnlyDictionary<string, string> properties);

    /// <summary>
    /// Checks if the given vendor name indicates an Apple device
    /// </summary>
    /// <param name="vendorName">Vendor name to check</param>
    /// <returns>True if the vendor is Apple</returns>
    bool IsAppleVendor(string vendorName);
}
