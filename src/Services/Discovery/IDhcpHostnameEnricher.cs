using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for enriching device hostnames from DHCP lease data.
/// </summary>
public interface IDhcpHostnameEnricher
{
    /// <summary>
    /// Fetches DHCP leases from the configured firewall.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if leases were fetched successfully.</returns>
    Task<bool> FetchLeasesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets hostname for a device by IP address.
    /// </summary>
    /// <param name="ipAddress">IP address to look up.</param>
    /// <returns>Hostname if found, null otherwise.</returns>
    string? GetHostnameByIp(string? ipAddress);

    /// <summary>
    /// Gets hostname for a device by MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address to look up.</param>
    /// <returns>Hostname if found, null otherwise.</returns>
    string? GetHostnameByMac(string? macAddress);

    /// <summary>
    /// Enriches a device with hostname from DHCP leases.
    /// Only sets hostname if device doesn't already have one.
    /// </summary>
    /// <param name="device">Device to enrich.</param>
    void EnrichDevice(Device device);

    /// <summary>
    /// Enriches multiple devices with hostnames from DHCP leases.
    /// </summary>
    /// <param name="devices">Devices to enrich.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task EnrichDevicesAsync(IEnumerable<Device> devices, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether leases have been fetched.
    /// </summary>
    bool HasCachedLeases { get; }
}
