using System.Net;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for discovering live hosts on a network subnet.
/// </summary>
public interface IHostScanner
{
    /// <summary>
    /// Scans a collection of IP addresses to find live hosts.
    /// </summary>
    /// <param name="ipAddresses">IP addresses to scan.</param>
    /// <param name="progress">Optional progress reporting.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of IP addresses that responded.</returns>
    Task<IEnumerable<IPAddress>> ScanHostsAsync(
        IEnumerable<IPAddress> ipAddresses,
        IProgress<(int scanned, int total, int found)>? progress = null,
        CancellationToken cancellationToken = default);
}
