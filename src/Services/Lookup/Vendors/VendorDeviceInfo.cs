/*
 * Holds what a vendor profile's enrichment learned about a device; each field defaults to null
 * when unknown.
 */
namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Amazon and ecobee leave Vendor null, while the Apple profile sets it to "Apple, Inc.".
/// </summary>
public record VendorDeviceInfo(
    string? Vendor = null,
    string? ModelName = null,
    string? DeviceType = null,
    string? FirmwareVersion = null,
    string? SerialNumber = null,
    string? RoomName = null,
    IReadOnlyDictionary<string, string>? ExtraProperties = null
);
