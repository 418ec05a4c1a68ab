using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Fills the macOS ARP cache by sending one UDP datagram to the NetBIOS port of every address of the
/// subnet: the system resolves each address before sending.
/// </summary>
[SupportedOSPlatform("macos")]
public class MacOsArpCachePrePopulator : IArpCachePrePopulator
{
    private readonly ILogger<MacOsArpCachePrePopulator> _logger;
    private const int ArpSettleMs = 1000;

    public MacOsArpCachePrePopulator(ILogger<MacOsArpCachePrePopulator> logger)
    {
        _logger = logger;
    }

    public async Task PopulateAsync(NetworkInterfaceInfo networkInterface, CancellationToken ct = default)
    {
        using var client = new UdpClient(AddressFamily.InterNetwork);
        byte[] probe = [0];
        foreach (var ip in NetworkScanner.GetHostAddresses(networkInterface))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await client.SendAsync(probe, probe.Length, new IPEndPoint(ip, 137)).ConfigureAwait(false);
            }
            catch (SocketException ex) when (ex.SocketErrorCode != SocketError.AccessDenied)
            {
                // A host that is down answers the next send with an error; the cache still gets its entry.
            }
        }
        await Task.Delay(ArpSettleMs, ct).ConfigureAwait(false);
        _logger.LogDebug("UDP probe of {Subnet} done", networkInterface.SubnetCidr);
    }
}
