using System.Net;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for discovering Windows devices via NetBIOS name service broadcasts.
/// </summary>
public interface INetBiosScanner
{
    /// <summary>
    /// Discovers devices using NetBIOS name query broadcasts.
    /// </summary>
    /// <param name="broadcastAddress">Broadcast address to send queries to (e.g., 10.1.99.255).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of IP addresses that responded.</returns>
    Task<IEnumerable<IPAddress>> DiscoverAsync(
        IPAddress broadcastAddress,
        CancellationToken cancellationToken = default);
}
