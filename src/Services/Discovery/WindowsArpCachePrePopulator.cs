using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Perceptron.Helpers;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Fills the Windows ARP cache with an ARP sweep (SendARP) of the interface's subnet.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsArpCachePrePopulator : IArpCachePrePopulator
{
    private readonly ILogger<WindowsArpCachePrePopulator> _logger;

    public WindowsArpCachePrePopulator(ILogger<WindowsArpCachePrePopulator> logger)
    {
        _logger = logger;
    }

    public async Task PopulateAsync(NetworkInterfaceInfo networkInterface, CancellationToken ct = default)
    {
        // SendARP blocks for up to a few seconds on an address nobody holds, hence the wide parallelism.
        await Parallel.ForEachAsync(NetworkScanner.GetHostAddresses(networkInterface),
            new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = ct },
            async (ip, token) => await NativeMethods.GetMacAddressAsync(ip, token).ConfigureAwait(false)).ConfigureAwait(false);
        _logger.LogDebug("ARP sweep of {Subnet} done", networkInterface.SubnetCidr);
    }
}
