using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Lookup;
using Perceptron.Services.Platform;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Scans the subnet of one interface: the local machine, the ARP cache, multicast discovery (mDNS, SSDP,
/// SDDP, NetBIOS, LLMNR) and a host sweep, then names each new address by reverse DNS and its MAC vendor.
/// </summary>
public class NetworkScanner : INetworkScanner
{
    private readonly IArpCacheService _arpCache;
    private readonly IHostScanner _hostScanner;
    private readonly IDnsLookupService _dns;
    private readonly ISsdpScanner _ssdp;
    private readonly ISddpScanner _sddp;
    private readonly INetBiosScanner _netBios;
    private readonly ILlmnrScanner _llmnr;
    private readonly IMacVendorService _vendors;
    private readonly IScanPerformanceLogger _perf;
    private readonly ILogger<NetworkScanner> _logger;
    // Optional: only Windows and macOS register a pre-populator, and the mDNS scanner may be missing.
    private readonly IMdnsScanner? _mdns;
    private readonly IArpCachePrePopulator? _prePopulator;
    private readonly IPrivilegeService? _privilege;

    public NetworkScanner(
        IArpCacheService arpCache,
        IHostScanner hostScanner,
        IDnsLookupService dns,
        ISsdpScanner ssdp,
        ISddpScanner sddp,
        INetBiosScanner netBios,
        ILlmnrScanner llmnr,
        IMacVendorService vendors,
        IScanPerformanceLogger perf,
        ILogger<NetworkScanner> logger,
        IMdnsScanner? mdns = null,
        IArpCachePrePopulator? prePopulator = null,
        IPrivilegeService? privilege = null)
    {
        _arpCache = arpCache;
        _hostScanner = hostScanner;
        _dns = dns;
        _ssdp = ssdp;
        _sddp = sddp;
        _netBios = netBios;
        _llmnr = llmnr;
        _vendors = vendors;
        _perf = perf;
        _logger = logger;
        _mdns = mdns;
        _prePopulator = prePopulator;
        _privilege = privilege;
    }

    public event EventHandler<DiscoveredDevice>? DeviceDiscovered;

    public bool IsScanning { get; private set; }

    public async Task<IEnumerable<DiscoveredDevice>> ScanAsync(
        NetworkInterfaceInfo networkInterface,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var devices = new ConcurrentDictionary<IPAddress, DiscoveredDevice>();
        if (networkInterface.IpAddress == null || networkInterface.SubnetMask == null)
        {
            progress?.Report(ScanProgress.Error($"{networkInterface.FriendlyName} has no IPv4 address"));
            return devices.Values;
        }

        var hosts = GetHostAddresses(networkInterface).ToList();
        var inSubnet = hosts.ToHashSet();
        var scanned = 0;
        IsScanning = true;
        _perf.Reset();
        _perf.LogEvent("Scan.Started", networkInterface.SubnetCidr);

        // Raises DeviceDiscovered only for the first device seen at an address.
        void Add(DiscoveredDevice device)
        {
            if (devices.TryAdd(device.IpAddress, device))
                DeviceDiscovered?.Invoke(this, device);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Add(new DiscoveredDevice
            {
                IpAddress = networkInterface.IpAddress,
                MacAddress = networkInterface.MacAddress,
                Vendor = networkInterface.MacAddress != null ? _vendors.GetVendor(networkInterface.MacAddress) : "",
                IsOnline = true,
                IsLocalDevice = true,
                Hostname = Environment.MachineName
            });

            progress?.Report(ScanProgress.PopulatingCache());
            try
            {
                if (_prePopulator != null)
                    await _prePopulator.PopulateAsync(networkInterface, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SocketException { SocketErrorCode: SocketError.AccessDenied })
            {
                // The scan goes on without the pre-populated cache; the UI offers to restart elevated.
                _logger.LogWarning(ex, "ARP cache pre-population was denied");
                progress?.Report(ScanProgress.Error(new ScanErrorInfo(
                    $"Limited scan: {ex.Message}", true, _privilege?.CanElevate ?? false)));
            }

            progress?.Report(ScanProgress.ReadingCache());
            Dictionary<IPAddress, PhysicalAddress?> cached;
            using (_perf.TimeOperation("ArpCache"))
                cached = await ReadArpCacheAsync(inSubnet, cancellationToken).ConfigureAwait(false);
            await ResolveAsync(cached.Keys, cached, Add, cancellationToken).ConfigureAwait(false);
            progress?.Report(ScanProgress.CacheComplete(devices.Count));

            var broadcast = GetBroadcastAddress(networkInterface.IpAddress, networkInterface.SubnetMask);
            var found = (await Task.WhenAll(
                TimedAsync("mDNS", _mdns?.DiscoverAsync(cancellationToken)),
                TimedAsync("SSDP", _ssdp.DiscoverAsync(cancellationToken)),
                TimedAsync("SDDP", _sddp.DiscoverAsync(cancellationToken)),
                TimedAsync("NetBIOS", _netBios.DiscoverAsync(broadcast, cancellationToken)),
                TimedAsync("LLMNR", _llmnr.DiscoverAsync(cancellationToken))).ConfigureAwait(false))
                .SelectMany(ips => ips).ToHashSet();
            cancellationToken.ThrowIfCancellationRequested();

            var sweepProgress = new SyncProgress<(int scanned, int total, int found)>(p =>
            {
                scanned = p.scanned;
                progress?.Report(ScanProgress.Scanning(p.scanned, p.total, Math.Max(devices.Count, p.found)));
            });
            using (_perf.TimeOperation("HostScan"))
                found.UnionWith(await _hostScanner.ScanHostsAsync(hosts, sweepProgress, cancellationToken).ConfigureAwait(false));

            // New addresses take their MAC from the cache again, now that the sweep has filled it.
            var fresh = found.Where(ip => inSubnet.Contains(ip) && !devices.ContainsKey(ip)).ToList();
            if (fresh.Count > 0)
                cached = await ReadArpCacheAsync(inSubnet, cancellationToken).ConfigureAwait(false);
            await ResolveAsync(fresh, cached, Add, cancellationToken).ConfigureAwait(false);

            progress?.Report(ScanProgress.Complete(hosts.Count, devices.Count));
            _perf.LogEvent("Scan.Complete", $"{devices.Count} devices");
            return devices.Values;
        }
        catch (OperationCanceledException)
        {
            progress?.Report(ScanProgress.Cancelled(scanned, hosts.Count, devices.Count));
            throw;
        }
        finally
        {
            IsScanning = false;
            _perf.LogScanSummary();
        }
    }

    /// <summary>
    /// Every address of the interface's subnet but the network, broadcast and own addresses.
    /// </summary>
    public static IEnumerable<IPAddress> GetHostAddresses(NetworkInterfaceInfo networkInterface)
    {
        if (networkInterface.IpAddress == null || networkInterface.SubnetMask == null)
            yield break;

        var own = ToUInt32(networkInterface.IpAddress);
        var mask = ToUInt32(networkInterface.SubnetMask);
        var network = own & mask;
        var broadcast = network | ~mask;
        for (var address = network + 1; address < broadcast; address++)
        {
            if (address == own)
                continue;
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, address);
            yield return new IPAddress(bytes);
        }
    }

    private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress mask) =>
        new(address.GetAddressBytes().Zip(mask.GetAddressBytes(), (a, m) => (byte)(a | ~m)).ToArray());

    private static uint ToUInt32(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    private async Task<Dictionary<IPAddress, PhysicalAddress?>> ReadArpCacheAsync(
        HashSet<IPAddress> inSubnet, CancellationToken ct)
    {
        var entries = await _arpCache.GetCachedDevicesAsync(ct).ConfigureAwait(false);
        return entries.Where(d => inSubnet.Contains(d.IpAddress))
            .GroupBy(d => d.IpAddress)
            .ToDictionary(g => g.Key, g => g.First().MacAddress);
    }

    private async Task<IEnumerable<IPAddress>> TimedAsync(string phase, Task<IEnumerable<IPAddress>>? discovery)
    {
        if (discovery == null)
            return [];
        using (_perf.TimeOperation(phase))
            return await discovery.ConfigureAwait(false);
    }

    /// <summary>
    /// Names each address by reverse DNS (in parallel, as a lookup may take seconds) and its MAC vendor,
    /// then adds it as an online device.
    /// </summary>
    private async Task ResolveAsync(
        IEnumerable<IPAddress> addresses,
        IReadOnlyDictionary<IPAddress, PhysicalAddress?> macs,
        Action<DiscoveredDevice> add,
        CancellationToken ct)
    {
        await Parallel.ForEachAsync(addresses, new ParallelOptions { MaxDegreeOfParallelism = 50, CancellationToken = ct },
            async (ip, token) =>
            {
                string? hostname;
                using (_perf.TimeOperation("DnsLookup", ip.ToString()))
                    hostname = await _dns.ReverseLookupAsync(ip, token).ConfigureAwait(false);
                var mac = macs.GetValueOrDefault(ip);
                add(new DiscoveredDevice
                {
                    IpAddress = ip,
                    MacAddress = mac,
                    Vendor = mac != null ? _vendors.GetVendor(mac) : "",
                    IsOnline = true,
                    Hostname = hostname
                });
            }).ConfigureAwait(false);
    }

    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
