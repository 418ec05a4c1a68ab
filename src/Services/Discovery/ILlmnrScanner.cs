using System.Net;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for discovering devices via LLMNR (Link-Local Multicast Name Resolution).
/// LLMNR operates on multicast address 224.0.0.252, port 5355.
/// This is a passive discovery method that listens for LLMNR queries/responses
/// and can optionally send queries to discover IPv6/IPv4 link-local hosts.
/// </summary>
public interface ILlmnrScanner
{
    /// <summary>
    /// Discovers LLMNR devices on the network.
    /// This method both listens for passive LLMNR announcements and
    /// sends active LLMNR queries to the multicast address.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of discovered IP addresses.</returns>
    Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default);
}
