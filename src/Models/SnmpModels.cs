/*
 * Holds SNMP data: a credential profile that can use either a community string or the optional v3
 * user settings, and the system fields read from a device.
 */
using System;

namespace Perceptron.Models
{
    public record SnmpCredentials(
        int Id,
        string ProfileName,
        SnmpVersion Version,
        string CommunityString,
        string? Username,
        AuthProtocol? AuthProtocol,
        string? AuthPassword,
        PrivProtocol? PrivProtocol,
        string? PrivPassword,
        bool IsDefault)
    {
        public static SnmpCredentials CreateDefault()
        {
            // Uses Id 0, v2c and community "public", with every v3 user, auth and priv value null,
            // and is flagged as the default.
            return new SnmpCredentials(0, "Default (public)", SnmpVersion.V2c, "public", null, null, null, null, null, true);
        }
    }

    public record SnmpDeviceInfo(
        string SysDescr,
        string SysObjectId,
        TimeSpan? SysUpTime,
        string SysName,
        string SysLocation);
}
