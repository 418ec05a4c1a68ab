using System.Net.NetworkInformation;
using System.Net.Sockets;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Lists the interfaces that are up and have an IPv4 address and mask (no loopback or tunnel).
/// </summary>
public class NetworkInterfaceService : INetworkInterfaceService
{
    // Listed afresh on every call, so an interface that came up after start appears.
    public Task<IEnumerable<NetworkInterfaceInfo>> GetNetworkInterfacesAsync() =>
        Task.FromResult<IEnumerable<NetworkInterfaceInfo>>(LoadInterfaces());

    /// <summary>
    /// The first wired adapter, else the first wireless one, else the first listed.
    /// </summary>
    public async Task<NetworkInterfaceInfo?> GetPreferredInterfaceAsync()
    {
        var interfaces = (await GetNetworkInterfacesAsync().ConfigureAwait(false)).ToList();
        return interfaces.FirstOrDefault(i => i.IsEthernet)
            ?? interfaces.FirstOrDefault(i => i.IsWireless)
            ?? interfaces.FirstOrDefault();
    }

    public Task<IEnumerable<NetworkInterfaceInfo>> RefreshInterfacesAsync() => GetNetworkInterfacesAsync();

    private static List<NetworkInterfaceInfo> LoadInterfaces()
    {
        var result = new List<NetworkInterfaceInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            var address = nic.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null);
            if (address == null)
                continue;

            result.Add(new NetworkInterfaceInfo
            {
                Id = nic.Id,
                Name = nic.Name,
                FriendlyName = string.IsNullOrEmpty(nic.Description) ? nic.Name : nic.Description,
                IpAddress = address.Address,
                SubnetMask = address.IPv4Mask,
                MacAddress = nic.GetPhysicalAddress(),
                IsUp = true,
                InterfaceType = nic.NetworkInterfaceType,
                Speed = nic.Speed
            });
        }
        return result;
    }
}
