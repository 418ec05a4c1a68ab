using Perceptron.Models;
using Perceptron.Services.Data;

namespace Perceptron.Services.Lookup;

/// <summary>
/// Service for looking up Apple device models.
/// First checks the local database, falls back to AppleDB.dev API.
/// </summary>
public interface IAppleDeviceLookupService
{
    /// <summary>
    /// Looks up an Apple device by model identifier.
    /// Checks local database first, then falls back to API.
    /// </summary>
    Task<AppleDeviceEntry?> LookupModelAsync(string modelIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extracts a valid Apple model identifier from mDNS properties.
    /// Validates that the extracted value is a real model identifier (e.g., iPhone6,2).
    /// </summary>
    string? ExtractModelIdentifier(IReadOnlyDictionary<string, string> properties);

    /// <summary>
    /// Checks if a vendor name indicates an Apple device.
    /// </summary>
    bool IsAppleVendor(string? vendorName);
}
