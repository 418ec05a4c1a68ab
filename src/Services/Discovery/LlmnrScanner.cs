using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Joins the LLMNR group 224.0.0.252:5355, asks for this machine's name (as a host does to find a name
/// conflict) and reports the source of every LLMNR packet heard in the window.
/// </summary>
public class LlmnrScanner : ILlmnrScanner
{
    private readonly ILogger<LlmnrScanner> _logger;
    private static readonly IPAddress LlmnrMulticast = IPAddress.Parse("224.0.0.252");
    private const int LlmnrPort = 5355;
    private const int ResponseTimeoutMs = 2000;

    public LlmnrScanner(ILogger<LlmnrScanner> logger)
    {
        _logger = logger;
    }

    public async Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var found = new HashSet<IPAddress>();
        try
        {
            using var client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, LlmnrPort));
            client.JoinMulticastGroup(LlmnrMulticast);
            // Our own query is not looped back, so every packet heard comes from another host.
            client.MulticastLoopback = false;

            var name = Encoding.ASCII.GetBytes(Environment.MachineName.Split('.')[0]);
            byte[] query = [0x4C, 0x4C, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, (byte)name.Length, .. name, 0, 0, 1, 0, 1];
            await client.SendAsync(query, query.Length, new IPEndPoint(LlmnrMulticast, LlmnrPort)).ConfigureAwait(false);

            await NetBiosScanner.CollectSendersAsync(client, found, ResponseTimeoutMs, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("LLMNR scan complete: {Count} devices found", found.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LLMNR scan failed");
        }
        return found;
    }
}
