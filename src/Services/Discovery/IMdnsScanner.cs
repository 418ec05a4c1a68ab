using System.Net;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for discovering devices via mDNS (multicast DNS, 224.0.0.251:5353).
/// </summary>
public interface IMdnsScanner
{
    /// <summary>
    /// Discovers the addresses of devices that advertise mDNS services.
    /// </summary>
    Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Discovers devices with their service names, types, ports and TXT records, one entry per address.
    /// </summary>
    Task<IEnumerable<MdnsDeviceInfo>> DiscoverWithNamesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The mDNS details of one address, or null if it advertises nothing.
    /// </summary>
    Task<MdnsDeviceInfo?> EnrichDeviceAsync(IPAddress ip, CancellationToken cancellationToken = default);

    /// <summary>
    /// The .local host name of an address from an mDNS PTR query, or null.
    /// </summary>
    Task<string?> MdnsReverseLookupAsync(IPAddress ip, CancellationToken cancellationToken = default);
}
