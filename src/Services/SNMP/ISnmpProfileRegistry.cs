using Perceptron.Models;

namespace Perceptron.Services.SNMP;

/// <summary>
/// Registry for discovering and querying SNMP vendor profiles.
/// </summary>
public interface ISnmpProfileRegistry
{
    /// <summary>
    /// Gets all registered SNMP vendor profiles.
    /// </summary>
    IReadOnlyList<ISnmpVendorProfile> Profiles { get; }

    /// <summary>
    /// Finds the best matching SNMP profile for a device based on its sysObjectID and sysDescr.
    /// </summary>
    /// <param name="sysObjectId">The sysObjectID from SNMP query.</param>
    /// <param name="sysDescr">The sysDescr from SNMP query (used as fallback for matching).</param>
    /// <returns>The matching profile, or null if no match found.</returns>
    ISnmpVendorProfile FindProfile(string sysObjectId, string sysDescr);

    /// <summary>
    /// Gets extended device data from the appropriate vendor profile.
    /// </summary>
    /// <param name="ipAddress">IP address of the device.</param>
    /// <param name="basicInfo">Basic SNMP info already queried.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Extended vendor-specific SNMP data, or null if no profile matched.</returns>
    Task<VendorSnmpData> GetExtendedDataAsync(string ipAddress, SnmpDeviceInfo basicInfo, CancellationToken ct = default);
}
