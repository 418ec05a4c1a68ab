using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Pre-populates ARP cache by sending network broadcasts to trigger ARP table updates.
/// </summary>
public interface IArpCachePrePopulator
{
    /// <summary>
    /// Populates ARP cache using active network methods:
    /// - NetBIOS name resolution (UDP + system lookup)
    /// - ARP ping sweep
    /// - Multicast announcements (LLMNR, mDNS)
    /// - UDP probe to trigger ICMP unreachable
    ///
    /// Does NOT use DHCP broadcasts - relies on active ARP/NetBIOS discovery.
    /// </summary>
    /// <param name="networkInterface">Network interface to use for scanning.</param>
    /// <param name="ct">Cancellation token.</param>
    Task PopulateAsync(NetworkInterfaceInfo networkInterface, CancellationToken ct = default);
}
