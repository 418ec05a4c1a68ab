/*
 * Describes one network interface through init-only properties, and derives display text and IPv4
 * subnet figures from its address and mask. CidrPrefixLength and CalculateCidr both count set bits
 * in the mask bytes, which equals the prefix length for a contiguous mask. HostCount builds on
 * CidrPrefixLength, and IsLargeSubnet builds on HostCount.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Perceptron.Models;

public class NetworkInterfaceInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FriendlyName { get; init; } = string.Empty;
    public IPAddress? IpAddress { get; init; }
    public IPAddress? SubnetMask { get; init; }
    public PhysicalAddress? MacAddress { get; init; }
    public bool IsUp { get; init; }
    public NetworkInterfaceType InterfaceType { get; init; }
    public bool IsEthernet => InterfaceType == NetworkInterfaceType.Ethernet ||
                              InterfaceType == NetworkInterfaceType.GigabitEthernet;
    public bool IsWireless => InterfaceType == NetworkInterfaceType.Wireless80211;
    public long Speed { get; init; }
    public string DisplayName => IpAddress != null
        ? $"{FriendlyName} - {IpAddress}"
        : FriendlyName;
    public string SubnetCidr => IpAddress != null && SubnetMask != null
        ? CalculateCidr(IpAddress, SubnetMask)
        : "---.---.---.---/--";
    public int CidrPrefixLength
    {
        get
        {
            if (SubnetMask == null) return 0;
            var maskBytes = SubnetMask.GetAddressBytes();
            var cidr = 0;
            foreach (var b in maskBytes)
                cidr += Convert.ToString(b, 2).Count(c => c == '1');
            return cidr;
        }
    }
    public int HostCount
    {
        get
        {
            if (SubnetMask == null) return 0;
            var prefixLength = CidrPrefixLength;
            // A /32 covers one host and a /31 covers two, with no network or broadcast address
            // taken off.
            if (prefixLength >= 31)
                return prefixLength == 32 ? 1 : 2;
            // Total addresses minus network and broadcast, so a /24 gives 2^8 - 2 = 254.
            return (int)Math.Pow(2, 32 - prefixLength) - 2;
        }
    }
    public bool IsLargeSubnet => HostCount > 254;

    private static string CalculateCidr(IPAddress ip, IPAddress mask)
    {
        var maskBytes = mask.GetAddressBytes();
        int cidr = 0;
        foreach (var b in maskBytes)
            cidr += Convert.ToString(b, 2).Count(c => c == '1');

        var ipBytes = ip.GetAddressBytes();
        var networkBytes = new byte[4];
        for (int i = 0; i < 4; i++)
            networkBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);

        var networkIp = new IPAddress(networkBytes);
        return $"{networkIp}/{cidr}";
    }

    public override string ToString() => DisplayName;
}
