using System.Collections.Generic;

namespace Perceptron.Models;

/// <summary>
/// Result payload for vendor-specific parsers.
/// </summary>
public class VendorEnrichmentData
{
    /// <summary>
    /// Vendor-specific metadata parsed from the device's response.
    /// </summary>
    public VendorEnrichmentInfo VendorEnrichment { get; set; }
}

/// <summary>
/// Parsed subset of a vendor-specific device response.
/// All fields may be null — vendors populate different fields.
/// </summary>
public class VendorEnrichmentInfo
{
    /// <summary>Model name.</summary>
    public string ModelName { get; set; }

    /// <summary>Device type.</summary>
    public string DeviceType { get; set; }

    /// <summary>Firmware version.</summary>
    public string FirmwareVersion { get; set; }

    /// <summary>Device serial number.</summary>
    public string SerialNumber { get; set; }

    /// <summary>Device room/name designation.</summary>
    public string RoomName { get; set; }

    /// <summary>Vendor-specific extra properties keyed by name.</summary>
    public IReadOnlyDictionary<string, string> ExtraProperties { get; set; }
}
