using Perceptron.Models;

namespace Perceptron.Services.SNMP;

/// <summary>
/// Represents a vendor-specific SNMP profile for extended device data retrieval.
/// </summary>
public interface ISnmpVendorProfile
{
    /// <summary>
    /// Gets the unique profile identifier (e.g., "airtame", "ubiquiti", "poe-switch").
    /// </summary>
    string ProfileId { get; }

    /// <summary>
    /// Gets the display name for the profile.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Gets the sysObjectID prefixes this profile matches.
    /// Used to identify devices by their OID rather than parsing sysDescr.
    /// </summary>
    IReadOnlyList<string> SysObjectIdPrefixes { get; }

    /// <summary>
    /// Determines if this profile can handle a device based on its sysObjectID.
    /// </summary>
    /// <param name="sysObjectId">The sysObjectID from SNMP query.</param>
    /// <param name="sysDescr">The sysDescr from SNMP query (for fallback matching).</param>
    /// <returns>True if this profile should be used for this device.</returns>
    bool CanHandle(string sysObjectId, string sysDescr);

    /// <summary>
    /// Retrieves vendor-specific extended data from the device.
    /// </summary>
    /// <param name="ipAddress">IP address of the device.</param>
    /// <param name="basicInfo">Basic SNMP info already queried (sysName, sysDescr, etc.).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Vendor-specific extended data.</returns>
    Task<VendorSnmpData> GetExtendedDataAsync(string ipAddress, SnmpDeviceInfo basicInfo, CancellationToken ct = default);
}
