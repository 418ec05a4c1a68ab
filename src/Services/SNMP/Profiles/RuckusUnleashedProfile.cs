using Microsoft.Extensions.Logging;
using Perceptron.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Perceptron.Services.SNMP.Profiles;

/// <summary>
/// SNMP profile for Ruckus Unleashed APs.
/// Unleashed uses a controller-less architecture where one AP becomes the master.
/// The master AP tracks all member APs via the wlanApTable.
/// </summary>
public class RuckusUnleashedProfile : ISnmpVendorProfile
{
    private readonly ISnmpTableWalker _tableWalker;
    private readonly ILogger<RuckusUnleashedProfile> _logger;

    // Ruckus Enterprise OID prefix
    private const string RuckusEnterpriseOid = "1.3.6.1.4.1.25053";

    // Unleashed system OIDs
    private const string UnleashedSystemBase = "1.3.6.1.4.1.25053.1.15.1.1.1.1";

    // Unleashed AP table OID (only available on master AP)
    // Entry index = AP MAC address
    private const string WlanApTableBase = "1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1";

    // Table column indices
    private static class ApTableColumns
    {
        public const string MacAddr = "1";
        public const string Description = "2";
        public const string Status = "3";
        public const string Model = "4";
        public const string Uptime = "6";
        public const string Role = "9";
    }

    // Unleashed system OID mappings (system base)
    private static class SystemOids
    {
        public const string SystemName = "1.3.6.1.4.1.25053.1.15.1.1.1.1.1.0";
        public const string SystemIPAddr = "1.3.6.1.4.1.25053.1.15.1.1.1.1.2.0";
        public const string SystemMacAddr = "1.3.6.1.4.1.25053.1.15.1.1.1.1.3.0";
        public const string SystemModel = "1.3.6.1.4.1.25053.1.15.1.1.1.1.9.0";
        public const string SystemSerialNumber = "1.3.6.1.4.1.25053.1.15.1.1.1.1.15.0";
        public const string SystemVersion = "1.3.6.1.4.1.25053.1.15.1.1.1.1.18.0";
    }

    public RuckusUnleashedProfile(ISnmpTableWalker tableWalker, ILogger<RuckusUnleashedProfile> logger)
    {
        _tableWalker = tableWalker;
        _logger = logger;
    }

    public string ProfileId => "ruckus-unleashed";
    public string DisplayName => "Ruckus Unleashed";
    public IReadOnlyList<string> SysObjectIdPrefixes => new[] { RuckusEnterpriseOid };

    /// <summary>
    /// A Ruckus enterprise prefix is required. After that, every path returns true, so sysDescr
    /// never causes a rejection.
    /// </summary>
    public bool CanHandle(string sysObjectId, string sysDescr)
    {
        if (string.IsNullOrEmpty(sysObjectId))
            return false;

        // Check for Ruckus OID prefix
        if (!sysObjectId.StartsWith(RuckusEnterpriseOid))
            return false;

        // Also check sysDescr if available for Unleashed-specific devices
        if (!string.IsNullOrEmpty(sysDescr))
        {
            var descr = sysDescr.ToLowerInvariant();
            // Check for Ruckus/Unleashed indicators in sysDescr
            if (descr.Contains("ruckus") ||
                descr.Contains("unleashed"))
            {
                return true;
            }
        }

        // If we can't determine, accept Ruckus enterprise OIDs that might be Unleashed
        return true;
    }

    public async Task<VendorSnmpData> GetExtendedDataAsync(
        string ipAddress,
        SnmpDeviceInfo basicInfo,
        CancellationToken ct = default)
    {
        var data = new VendorSnmpData { ProfileId = ProfileId };

        // Any failure from either SNMP call is logged and swallowed, so callers always get a
        // VendorSnmpData with at least ProfileId set, plus whatever was filled in before the
        // failure.
        try
        {
            // Get system information from Unleashed system table
            var systemInfo = await GetUnleashedSystemInfoAsync(ipAddress, ct).ConfigureAwait(false);
            if (systemInfo != null)
            {
                data = data with
                {
                    DeviceName = systemInfo.NetworkName,
                    Model = systemInfo.Model,
                    SerialNumber = systemInfo.SerialNumber,
                    FirmwareVersion = systemInfo.FirmwareVersion
                };

                // This is set in a second `with` copy, so it lands on the new record. It only
                // exists when the system query returned values.
                data = data with { ExtendedProperties = new Dictionary<string, string>
                {
                    ["UnleashedNetworkName"] = systemInfo.NetworkName ?? "",
                    ["FirmwareVersion"] = systemInfo.FirmwareVersion ?? ""
                } };
            }

            // Try to get the AP table (only works on master AP)
            // The AP table index is the AP's MAC address
            var apTable = await _tableWalker.WalkTableAsync(
                ipAddress,
                WlanApTableBase,
                new[] { ApTableColumns.MacAddr, ApTableColumns.Description, ApTableColumns.Status,
                       ApTableColumns.Model, ApTableColumns.Uptime, ApTableColumns.Role },
                ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Ruckus Unleashed AP table from {IP}: {Count} APs discovered",
                ipAddress, apTable.Count);

            // Process member devices
            var memberDevices = new Dictionary<string, DiscoveredMemberDevice>();

            // On a non-master AP the walk yields no rows, so MemberDevices ends up as an empty
            // dictionary rather than null.
            foreach (var (index, row) in apTable)
            {
                // Parse MAC address from index (OID-encoded MAC)
                var mac = ParseMacFromIndex(index);
                // Rows whose index does not decode to six octets are skipped, so they never appear
                // as members.
                if (string.IsNullOrEmpty(mac))
                    continue;

                // Parse AP status
                var statusCode = row.GetValueOrDefault(ApTableColumns.Status);
                var status = ParseApStatus(statusCode);

                // Parse AP role
                var roleCode = row.GetValueOrDefault(ApTableColumns.Role);
                var role = ParseApRole(roleCode);

                var memberDevice = new DiscoveredMemberDevice
                {
                    MacAddress = mac,
                    DeviceName = row.GetValueOrDefault(ApTableColumns.Description),
                    Model = row.GetValueOrDefault(ApTableColumns.Model),
                    Status = status,
                    Role = role,
                    Uptime = row.GetValueOrDefault(ApTableColumns.Uptime),
                    Properties = new Dictionary<string, string>
                    {
                        ["Vendor"] = "Ruckus",
                        ["ProductLine"] = "Unleashed"
                    }
                };

                // Entries are keyed by upper-case MAC so the lookup against the normalized system
                // MAC below matches. A later row with the same MAC replaces an earlier one.
                memberDevices[mac.ToUpperInvariant()] = memberDevice;

                _logger.LogDebug(
                    "  AP: MAC={Mac}, Name={Name}, Model={Model}, Role={Role}, Status={Status}",
                    mac, memberDevice.DeviceName, memberDevice.Model, role, status);
            }

            data = data with { MemberDevices = memberDevices };

            // Update this host's name/model if we found it in the table
            if (systemInfo?.MacAddress != null && memberDevices.Count > 0)
            {
                var normalizedSystemMac = NormalizeMacAddress(systemInfo.MacAddress);
                // NormalizeMacAddress returns upper-case colon-separated octets, the same shape
                // ParseMacFromIndex produces, so both sides of this lookup compare equal for the
                // same address.
                if (normalizedSystemMac != null && memberDevices.TryGetValue(normalizedSystemMac, out var thisAp))
                {
                    _logger.LogInformation(
                        "Found this AP in table: MAC={Mac}, Name={Name}, Model={Model}",
                        normalizedSystemMac, thisAp.DeviceName, thisAp.Model);

                    // Values from this AP's own table row take precedence over the system-table
                    // name and model set earlier. Serial and firmware keep their system-table
                    // values.
                    data = data with
                    {
                        DeviceName = thisAp.DeviceName,
                        Model = thisAp.Model,
                        Role = thisAp.Role
                    };
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get extended Ruckus Unleashed data from {IP}", ipAddress);
        }

        return data;
    }

    /// <summary>
    /// Gets Unleashed system information (network name, firmware version, etc.)
    /// </summary>
    private async Task<UnleashedSystemInfo?> GetUnleashedSystemInfoAsync(string ipAddress, CancellationToken ct)
    {
        var values = await _tableWalker.GetValuesAsync(ipAddress, new[]
        {
            SystemOids.SystemName,
            SystemOids.SystemMacAddr,
            SystemOids.SystemModel,
            SystemOids.SystemSerialNumber,
            SystemOids.SystemVersion
        }, ct).ConfigureAwait(false);

        // An empty result means none of the system OIDs answered, and the caller then skips the
        // system fields entirely.
        if (values.Count == 0)
            return null;

        return new UnleashedSystemInfo(
            NetworkName: values.GetValueOrDefault(SystemOids.SystemName),
            MacAddress: values.GetValueOrDefault(SystemOids.SystemMacAddr),
            Model: values.GetValueOrDefault(SystemOids.SystemModel),
            SerialNumber: values.GetValueOrDefault(SystemOids.SystemSerialNumber),
            FirmwareVersion: values.GetValueOrDefault(SystemOids.SystemVersion)
        );
    }

    /// <summary>
    /// Parses a MAC address from an OID index.
    /// Index format: N.M1.M2.M3.M4.M5.M6 where M1-M6 are decimal values
    /// representing MAC octets (e.g., "00:03:7F:F0:0D:26" = "0.3.127.240.13.38")
    /// </summary>
    private static string? ParseMacFromIndex(string index)
    {
        try
        {
            var parts = index.Split('.');
            // Exactly seven components are required. A longer or shorter index returns null
            // instead of a partial MAC.
            if (parts.Length != 7)
                return null;

            // Extract MAC octets from positions 1-6
            // Position 0 is ignored
            var macOctets = parts.Skip(1).Select(p => byte.Parse(p)).ToArray();

            // For example, "6.0.3.127.240.13.38" gives "00:03:7F:F0:0D:26", in upper-case hex that
            // matches the dictionary keys.
            return string.Join(":", macOctets.Select(b => b.ToString("X2")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses AP status code to human-readable text.
    /// </summary>
    private static string ParseApStatus(string? status)
    {
        return status switch
        {
            "0" => "Disconnected",
            "1" => "Connected",
            "2" => "Approval Pending",
            "3" => "Upgrading Firmware",
            "4" => "Provisioning",
            _ => status ?? "Unknown"
        };
    }

    /// <summary>
    /// Parses AP role code to human-readable text.
    /// </summary>
    private static string ParseApRole(string? role)
    {
        return role switch
        {
            "0" => "Member",
            "1" => "Master",
            _ => role ?? "Unknown"
        };
    }

    /// <summary>
    /// Normalizes a MAC address to the standard format (XX:XX:XX:XX:XX:XX)
    /// </summary>
    private static string? NormalizeMacAddress(string mac)
    {
        if (string.IsNullOrEmpty(mac))
            return null;

        try
        {
            var cleaned = mac.Replace(":", "").Replace("-", "").Replace(" ", "").Trim();

            // Colons, dashes and spaces are stripped first, so "00-03-7f-f0-0d-26" and "0003.7F"
            // style inputs with 12 hex digits both normalize, e.g. to "00:03:7F:F0:0D:26".
            if (cleaned.Length == 12 && cleaned.All(c => char.IsAsciiHexDigit(c)))
            {
                return string.Join(":", Enumerable.Range(0, 6)
                    .Select(i => cleaned.Substring(i * 2, 2).ToUpperInvariant()));
            }

            // A 6-character value is treated as the raw octet string, with each char's low byte
            // becoming one octet.
            if (mac.Length == 6)
            {
                var chars = mac.Select(c => (byte)c).ToArray();
                return string.Join(":", chars.Select(b => b.ToString("X2")));
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private record UnleashedSystemInfo(
        string? NetworkName,
        string? MacAddress,
        string? Model,
        string? SerialNumber,
        string? FirmwareVersion
    );
}
