/*
 * Holds descriptive fields for one device at an IP address; only the address is required.
 */
namespace Perceptron.Models;

public record SsdpDeviceInfo(
    string IpAddress,
    string? FriendlyName,
    string? Manufacturer,
    string? ModelName,
    string? ModelNumber,
    string? SerialNumber,
    string? LocationUrl)
{
    /// <summary>
    /// Builds a record with only the address set and the other six fields null.
    /// </summary>
    public static SsdpDeviceInfo Empty(string ipAddress) =>
        new(ipAddress, null, null, null, null, null, null);
}
