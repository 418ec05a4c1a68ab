using Perceptron.Models;
using Perceptron.Models.Documentation;
using Perceptron.Models.Firewall;
using Perceptron.Models.IPAM;

namespace Perceptron.Services.IPAM;

/// <summary>
/// Service for allocating IP addresses based on device profiles.
/// </summary>
public interface IIpAllocationService
{
    /// <summary>
    /// Finds the next available IP address within a profile's range.
    /// </summary>
    /// <param name="device">Device to allocate IP for (used for naming).</param>
    /// <param name="profile">The IP addressing profile.</param>
    /// <param name="existingReservations">Current DHCP reservations to avoid conflicts.</param>
    /// <param name="usedIps">Additional IPs to treat as used (e.g., from documented devices).</param>
    /// <param name="networkPrefix">Network prefix to use (e.g., "10.0.0"). If null, extracted from profile.</param>
    /// <returns>The allocated IP and name, or null if no IPs available.</returns>
    Task<IpAllocation> GetNextAvailableIpAsync(
        Device device,
        DeviceProfile profile,
        IEnumerable<DhcpReservation> existingReservations,
        IEnumerable<string> usedIps = null,
        string networkPrefix = null);

    /// <summary>
    /// Checks if an IP address is available.
    /// </summary>
    /// <param name="ipAddress">IP address to check.</param>
    /// <param name="existingReservations">Current DHCP reservations.</param>
    /// <param name="documentedDevices">Documented devices (optional).</param>
    /// <param name="scannedDevices">Scanned devices with locked IPs (optional).</param>
    /// <returns>Availability result with conflict details.</returns>
    IpAvailabilityResult CheckIpAvailability(
        string ipAddress,
        IEnumerable<DhcpReservation> existingReservations,
        IEnumerable<DocumentedDevice> documentedDevices = null,
        IEnumerable<Device> scannedDevices = null);

    /// <summary>
    /// Gets all available IP addresses in a range.
    /// </summary>
    /// <param name="profile">The IP addressing profile.</param>
    /// <param name="existingReservations">Current DHCP reservations.</param>
    /// <param name="networkPrefix">Network prefix to use.</param>
    /// <param name="limit">Maximum IPs to return.</param>
    /// <returns>List of available IP addresses.</returns>
    List<string> GetAvailableIpsInRange(
        DeviceProfile profile,
        IEnumerable<DhcpReservation> existingReservations,
        string networkPrefix,
        int limit = 10);

    /// <summary>
    /// Extracts the network prefix from an IP address (first 3 octets).
    /// E.g., "10.0.0.123" → "10.0.0"
    /// </summary>
    string ExtractNetworkPrefix(string ipAddress);

    /// <summary>
    /// Generates a suggested name for a device based on its profile and attributes.
    /// </summary>
    /// <param name="device">The device to generate a name for.</param>
    /// <param name="profile">The matched profile.</param>
    /// <returns>A suggested hostname.</returns>
    string GenerateSuggestedName(Device device, DeviceProfile profile);

    /// <summary>
    /// Parses an IP address string into bytes.
    /// </summary>
    (byte a, byte b, byte c, byte d) ParseIpAddress(string ipAddress);

    /// <summary>
    /// Formats IP bytes back to a string.
    /// </summary>
    string FormatIpAddress(byte a, byte b, byte c, byte d);
}
