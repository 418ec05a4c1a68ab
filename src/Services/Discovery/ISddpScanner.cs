using Perceptron.Models;
using System.Net;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for discovering devices via SDDP (Simple Device Discovery Protocol).
/// Used by Control4 devices and some AV equipment.
/// </summary>
public interface ISddpScanner
{
    /// <summary>
    /// Discovers SDDP devices using multicast/broadcast.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of device IP addresses that responded to SDDP discovery.</returns>
    Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Discovers SDDP devices and returns detailed device information.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of device information including IP and discovery data.</returns>
    Task<IEnumerable<SddpDeviceInfo>> DiscoverWithDetailsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Enriches an existing device with SDDP data if detected.
    /// </summary>
    /// <param name="ip">The IP address to check for SDDP.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>SDDP device information if found, null otherwise.</returns>
    Task<SddpDeviceInfo?> EnrichDeviceAsync(IPAddress ip, CancellationToken cancellationToken = default);
}
