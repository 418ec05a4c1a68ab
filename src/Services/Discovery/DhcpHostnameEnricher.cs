/*
 * Looks up device hostnames in DHCP leases pulled from the connected firewall, and writes them
 * onto devices whose DNS name or display name is empty. FetchLeasesAsync pulls every lease through
 * the firewall manager's current client. It rebuilds two case-insensitive lookup tables, one keyed
 * by IP and one by MAC, and stamps the fetch time. The per-address getters and EnrichDevice only
 * read those tables, so they find nothing until a fetch has filled them. EnrichDevicesAsync
 * fetches first when the tables are missing or more than five minutes old. The tables and fetch
 * time live on the instance, so every caller of one enricher shares them.
 */
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Models.Firewall;
using Perceptron.Services.Firewall;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Enriches devices with hostnames from DHCP leases.
/// Useful as a fallback when reverse DNS lookup fails.
/// </summary>
public class DhcpHostnameEnricher : IDhcpHostnameEnricher
{
    private readonly IFirewallIntegrationManager _firewallManager;
    private readonly ILogger<DhcpHostnameEnricher> _logger;

    // Cache leases to avoid repeated API calls
    private Dictionary<string, DhcpLease>? _leasesByIp;
    /// <summary>
    /// Both tables stay null until a fetch gets past the client call; the getters and EnrichDevice
    /// read null as nothing loaded.
    /// </summary>
    private Dictionary<string, DhcpLease>? _leasesByMac;
    /// <summary>
    /// MinValue makes the age check treat the cache as expired before the first fetch. Only a fetch
    /// that completes moves it forward, so a failed fetch leaves the cache due for another try on
    /// the next batch.
    /// </summary>
    private DateTime _lastFetch = DateTime.MinValue;
    private static readonly TimeSpan CacheExpiry = TimeSpan.FromMinutes(5);

    public DhcpHostnameEnricher(
        IFirewallIntegrationManager firewallManager,
        ILogger<DhcpHostnameEnricher> logger)
    {
        _firewallManager = firewallManager;
        _logger = logger;
    }

    public async Task<bool> FetchLeasesAsync(CancellationToken cancellationToken = default)
    {
        if (!_firewallManager.IsConnected)
        {
            _logger.LogDebug("DHCP hostname enricher: No firewall connected");
            return false;
        }

        try
        {
            var client = _firewallManager.CurrentClient;
            if (client == null)
            {
                _logger.LogDebug("DHCP hostname enricher: No firewall client available");
                return false;
            }

            _logger.LogInformation("Fetching DHCP leases from firewall for hostname enrichment");

            // If this call throws, the catch returns false before either table is replaced, so an
            // earlier cache stays in use.
            var leases = await client.GetDhcpLeasesAsync(cancellationToken).ConfigureAwait(false);

            // Build lookup dictionaries
            _leasesByIp = new Dictionary<string, DhcpLease>(StringComparer.OrdinalIgnoreCase);
            _leasesByMac = new Dictionary<string, DhcpLease>(StringComparer.OrdinalIgnoreCase);

            // A later lease with the same IP or MAC overwrites an earlier one, so each key maps to
            // the last lease listed. A lease with no IP or no MAC is left out of that table.
            foreach (var lease in leases)
            {
                if (!string.IsNullOrEmpty(lease.IpAddress))
                {
                    _leasesByIp[lease.IpAddress] = lease;
                }
                if (!string.IsNullOrEmpty(lease.MacAddress))
                {
                    _leasesByMac[lease.MacAddress] = lease;
                }
            }

            _lastFetch = DateTime.UtcNow;
            var withHostname = leases.Count(l => !string.IsNullOrEmpty(l.Hostname));
            _logger.LogInformation(
                "Cached {Total} DHCP leases, {WithHostname} have hostnames",
                leases.Count, withHostname);

            // Success means at least one lease came back. An empty list still replaces the tables
            // and resets the fetch time, and then returns false.
            return leases.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch DHCP leases from firewall");
            return false;
        }
    }

    public string? GetHostnameByIp(string ipAddress)
    {
        if (_leasesByIp == null || string.IsNullOrEmpty(ipAddress))
            return null;

        // Only a lease with a non-empty hostname counts, so callers get either null or a usable
        // name, never an empty string.
        if (_leasesByIp.TryGetValue(ipAddress, out var lease) && !string.IsNullOrEmpty(lease.Hostname))
        {
            _logger.LogDebug("DHCP hostname for {IP}: {Hostname}", ipAddress, lease.Hostname);
            return lease.Hostname;
        }

        return null;
    }

    public string? GetHostnameByMac(string macAddress)
    {
        if (_leasesByMac == null || string.IsNullOrEmpty(macAddress))
            return null;

        // Normalize MAC address format
        var normalizedMac = NormalizeMac(macAddress);

        // Keys are the MAC strings as the leases give them, compared ignoring case, and the lookup
        // uses the normalized form: "aa-bb-cc-dd-ee-ff" is looked up as "AA:BB:CC:DD:EE:FF".
        if (_leasesByMac.TryGetValue(normalizedMac, out var lease) && !string.IsNullOrEmpty(lease.Hostname))
        {
            _logger.LogDebug("DHCP hostname for MAC {MAC}: {Hostname}", normalizedMac, lease.Hostname);
            return lease.Hostname;
        }

        return null;
    }

    public void EnrichDevice(Device device)
    {
        // Never fetches. A caller must have run FetchLeasesAsync first, or this does nothing.
        if (_leasesByIp == null && _leasesByMac == null)
            return;

        // Try IP first (most reliable for current assignments)
        var hostname = GetHostnameByIp(device.IpAddress);

        // Fall back to MAC
        if (string.IsNullOrEmpty(hostname))
        {
            hostname = GetHostnameByMac(device.MacAddress);
        }

        // Existing values win: a device that already has a DNS name keeps it, yet the hostname can
        // still fill an empty DeviceName.
        if (!string.IsNullOrEmpty(hostname))
        {
            // Only set if device doesn't already have a DNS name
            if (string.IsNullOrEmpty(device.DnsName))
            {
                device.DnsName = hostname;
                _logger.LogDebug(
                    "Set DHCP hostname for {IP}: {Hostname}",
                    device.IpAddress, hostname);
            }

            // Also set friendly name if not already set
            if (string.IsNullOrEmpty(device.DeviceName))
            {
                device.DeviceName = hostname;
            }
        }
    }

    public async Task EnrichDevicesAsync(IEnumerable<Device> devices, CancellationToken cancellationToken = default)
    {
        // Ensure we have fresh leases
        if (_leasesByIp == null || DateTime.UtcNow - _lastFetch > CacheExpiry)
        {
            await FetchLeasesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Only the IP table is checked because both tables are built together.
        if (_leasesByIp == null || _leasesByIp.Count == 0)
        {
            _logger.LogDebug("No DHCP leases available for enrichment");
            return;
        }

        var enrichedCount = 0;
        foreach (var device in devices)
        {
            // The getters return null or a non-empty name, so ?? falls through to the MAC lookup
            // exactly when the IP lookup finds nothing usable.
            var hostname = GetHostnameByIp(device.IpAddress) ?? GetHostnameByMac(device.MacAddress);
            if (!string.IsNullOrEmpty(hostname))
            {
                // Device properties are set on the Avalonia UI thread, and each dispatch is
                // awaited before the next device is looked up.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (string.IsNullOrEmpty(device.DnsName))
                    {
                        device.DnsName = hostname;
                    }
                    if (string.IsNullOrEmpty(device.DeviceName))
                    {
                        device.DeviceName = hostname;
                    }
                });
                // Counts every device that matched a lease hostname, including ones whose fields
                // were already filled and did not change.
                enrichedCount++;
            }
        }

        _logger.LogInformation("DHCP hostname enrichment: enriched {Count} devices", enrichedCount);
    }

    /// <summary>
    /// Reflects only the IP table: true after a fetch that returned at least one lease with an IP
    /// address.
    /// </summary>
    public bool HasCachedLeases => _leasesByIp != null && _leasesByIp.Count > 0;

    /// <summary>
    /// Normalize MAC address to uppercase with colons.
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        if (string.IsNullOrEmpty(mac))
            return string.Empty;

        // Remove common separators and convert to uppercase
        var cleanMac = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();

        // Reinsert colons in standard format (XX:XX:XX:XX:XX:XX)
        if (cleanMac.Length == 12)
        {
            // "aabb.ccdd.eeff" strips to "AABBCCDDEEFF", which is 12 characters long, and becomes
            // "AA:BB:CC:DD:EE:FF".
            return string.Join(":", Enumerable.Range(0, 6).Select(i => cleanMac.Substring(i * 2, 2)));
        }

        // Any other length returns the input uppercased with its separators kept, so "a:b:c"
        // becomes "A:B:C".
        return mac.ToUpperInvariant();
    }
}
