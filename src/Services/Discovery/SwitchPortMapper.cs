/*
 * Maps device MAC addresses to the switch ports where they were learned, by reading each switch's
 * bridge forwarding table over SNMP. Switches are handled one at a time: each must first answer a
 * system-info query, then three tables are walked and joined, from forwarding entry to device by
 * MAC, bridge port to interface index, and interface index to port name. Each match is upserted to
 * the repository as it is found and also returned. A failing switch is logged and skipped, but
 * cancellation propagates to the caller.
 */
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Data;
using Perceptron.Services.SNMP;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Discovers which switch port each device is connected to via SNMP.
/// </summary>
public class SwitchPortMapper : ISwitchPortMapper
{
    private readonly ISnmpScanner _snmpScanner;
    private readonly ISnmpSettingsService _settingsService;
    private readonly ISnmpTableWalker _tableWalker;
    private readonly ISwitchPortMappingRepository _mappingRepository;
    private readonly ILogger<SwitchPortMapper> _logger;

    /// <summary>
    /// Table entry OIDs for the walker; the column lists passed with them are the keys later read
    /// back from each row.
    /// </summary>
    private const string FdbEntryOid = "1.3.6.1.2.1.17.4.3.1";
    private const string BasePortEntryOid = "1.3.6.1.2.1.17.1.4.1";
    private const string IfXEntryOid = "1.3.6.1.2.1.31.1.1.1";

    /// <summary>
    /// Initializes a new instance of the <see cref="SwitchPortMapper"/> class.
    /// </summary>
    /// <param name="snmpScanner">SNMP scanner for querying switches.</param>
    /// <param name="settingsService">Settings service for configuration.</param>
    /// <param name="tableWalker">Walks the switch's bridge and interface tables.</param>
    /// <param name="mappingRepository">Stores the mappings found.</param>
    /// <param name="logger">Logger instance.</param>
    public SwitchPortMapper(
        ISnmpScanner snmpScanner,
        ISnmpSettingsService settingsService,
        ISnmpTableWalker tableWalker,
        ISwitchPortMappingRepository mappingRepository,
        ILogger<SwitchPortMapper> logger)
    {
        _snmpScanner = snmpScanner;
        _settingsService = settingsService;
        _tableWalker = tableWalker;
        _mappingRepository = mappingRepository;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<List<SwitchPortMapping>> DiscoverMappingsAsync(
        IEnumerable<string> switchIps,
        IEnumerable<Device> devices,
        CancellationToken ct = default)
    {
        var mappings = new List<SwitchPortMapping>();

        // Both settings must be on; otherwise an empty list is returned and no switch is
        // contacted.
        if (!_settingsService.IsSnmpEnabled || !_settingsService.AutoDiscoverSwitchPorts)
        {
            _logger.LogDebug("Switch port mapping disabled");
            return mappings;
        }

        // DistinctBy keeps the first device per normalised MAC, so ToDictionary cannot throw when
        // two devices write the same MAC differently, as in "AA:BB:…" and "aa-bb-…".
        var devicesByMac = devices
            .Where(d => !string.IsNullOrEmpty(d.MacAddress))
            .DistinctBy(d => NormalizeMac(d.MacAddress!))
            .ToDictionary(d => NormalizeMac(d.MacAddress!), d => d);

        if (devicesByMac.Count == 0)
        {
            _logger.LogDebug("No devices with MAC addresses to map");
            return mappings;
        }

        foreach (var switchIp in switchIps)
        {
            // Cancellation is checked between switches; within a switch it reaches the SNMP calls
            // through ct.
            if (ct.IsCancellationRequested) break;

            try
            {
                // First, get switch identification
                var switchInfo = await _snmpScanner.GetSystemInfoAsync(switchIp, ct).ConfigureAwait(false);
                if (switchInfo == null)
                {
                    _logger.LogDebug("Switch {IP} does not respond to SNMP", switchIp);
                    continue;
                }

                // The sysName from SNMP is used when present; otherwise the switch's IP serves as
                // its name.
                var switchName = switchInfo.SysName ?? switchIp;
                _logger.LogDebug("Querying switch {Name} ({IP}) for MAC table", switchName, switchIp);

                // BRIDGE-MIB: the FDB row index is the MAC in decimal and gives the bridge port;
                // dot1dBasePortIfIndex turns that into the ifIndex whose ifName names the port.
                var fdb = await _tableWalker.WalkTableAsync(switchIp, FdbEntryOid, ["2"], ct).ConfigureAwait(false);
                var basePorts = await _tableWalker.WalkTableAsync(switchIp, BasePortEntryOid, ["2"], ct).ConfigureAwait(false);
                var ifNames = await _tableWalker.WalkTableAsync(switchIp, IfXEntryOid, ["1"], ct).ConfigureAwait(false);

                foreach (var (index, row) in fdb)
                {
                    // The row index holds the MAC as decimal octets: "0.17.34.51.68.85" becomes
                    // "001122334455", the same form NormalizeMac produces. A non-numeric part
                    // throws and abandons this switch's remaining entries.
                    var mac = string.Concat(index.Split('.').Select(p => int.Parse(p).ToString("x2")));
                    if (!devicesByMac.TryGetValue(mac, out var device) || !int.TryParse(row.GetValueOrDefault("2"), out var port))
                        continue;

                    // If the bridge-port table has no row for the port, the port number itself is
                    // used as the ifIndex. Example: port 5 with basePorts["5"]["2"] = "10005"
                    // looks up ifNames["10005"].
                    var ifIndex = basePorts.GetValueOrDefault(port.ToString())?.GetValueOrDefault("2") ?? port.ToString();
                    var mapping = new SwitchPortMapping
                    {
                        DeviceMacAddress = device.MacAddress!,
                        SwitchIpAddress = switchIp,
                        SwitchName = switchName,
                        PortIndex = port,
                        PortName = ifNames.GetValueOrDefault(ifIndex)?.GetValueOrDefault("1"),
                        DiscoveredAt = DateTime.UtcNow
                    };
                    // Saved before it is added to the list, so a failed upsert leaves the mapping
                    // out of the result, and the remaining entries for that switch are skipped.
                    await _mappingRepository.UpsertAsync(mapping).ConfigureAwait(false);
                    mappings.Add(mapping);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation stops the whole run instead of being logged as a
                // switch failure.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to query switch {IP}", switchIp);
            }
        }

        // One mapping per matched forwarding entry, so a MAC learned on several switches yields
        // several mappings.
        return mappings;
    }

    /// <summary>
    /// Normalises MAC address format for comparison.
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        // Strips colon, dash and dot separators and lowercases: "00:11:22:AA:bb:CC" and
        // "0011.22aa.bbcc" both become "001122aabbcc".
        return mac.Replace(":", "").Replace("-", "").Replace(".", "").ToLowerInvariant();
    }
}
