using Perceptron.Models;
using System.Net;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for discovering devices via SSDP (Simple Service Discovery Protocol).
/// </summary>
public interface ISsdpScanner
{
    /// <summary>
    /// Discovers SSDP devices on the network.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of IP addresses of discovered devices.</returns>
    Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Discovers SSDP devices with detailed information.
    /// </summary>
    Task<IEnumerable<SsdpDeviceInfo>> DiscoverWithDetailsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Enriches an existing device with SSDP data if discovered.
    /// </summary>
    /// <param name="ip">IP address of device to enrich.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>SSDP information if device responded, null otherwise.</returns>
    Task<SsdpDeviceInfo?> EnrichDeviceAsync(IPAddress ip, CancellationToken cancellationToken = default);
}
