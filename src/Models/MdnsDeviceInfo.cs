using System.Collections.Generic;

namespace Perceptron.Models;

/// <summary>
/// Details of an mDNS service advertised by a device.
/// </summary>
public record MdnsDeviceInfo(
    string IpAddress,
    string? DeviceName,
    string ServiceType,
    int Port,
    IReadOnlyDictionary<string, string> Properties
)
{
    /// <summary>
    /// Placeholder for an address with no known service: null name, empty type, port zero, no
    /// properties.
    /// </summary>
    public static MdnsDeviceInfo Empty(string ipAddress) =>
        new(ipAddress, null, string.Empty, 0, new Dictionary<string, string>());
}
