/*
 * Holds what discovery learned about one network host: a required IP address, an optional MAC and
 * hostname, vendor, online state and local-device details, with display strings built from them.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Perceptron.Models;

public class DiscoveredDevice
{
    public required IPAddress IpAddress { get; init; }
    public PhysicalAddress? MacAddress { get; init; }
    public string Vendor { get; set; } = "";
    public bool IsOnline { get; set; }
    public DateTime DiscoveredAt { get; init; } = DateTime.UtcNow;
    public bool IsLocalDevice { get; init; } = false;
    public string? Hostname { get; init; }
    public string? LocalModelIdentifier { get; init; }

    /// <summary>
    /// Colon positions 2, 5, 8, 11 and 14 count the colons already inserted, so 001A2B3C4D5E
    /// becomes 00:1A:2B:3C:4D:5E; a null MAC yields Unknown.
    /// </summary>
    public string MacAddressString =>
        MacAddress?.ToString().ToUpperInvariant().Insert(2, ":").Insert(5, ":")
            .Insert(8, ":").Insert(11, ":").Insert(14, ":") ?? "Unknown";

    public string IpAddressString => IpAddress.ToString();

    public override string ToString() => $"{IpAddressString} ({MacAddressString})";
}
