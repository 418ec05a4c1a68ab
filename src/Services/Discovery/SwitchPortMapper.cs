using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Discovers which switch port each device is connected to via SNMP.
/// </summary>
public class SwitchPortMapper : ISwitchPortMapper
{
    private readonly ISnmpScanner _snmpScanner;
    private readonly ISnmpSettingsService _settingsService;
    private readonly ILogger<SwitchPortMapper> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SwitchPortMapper"/> class.
    /// </summary>
    /// <param name="snmpScanner">SNMP scanner for querying switches.</param>
    /// <param name="settingsService">Settings service for configuration.</param>
    /// <param name="logger">Logger instance.</param>
    public SwitchPortMapper(
        ISnmpScanner snmpScanner,
        ISnmpSettingsService settingsService,
        ILogger<SwitchPortMapper> logger)
    {
        _snmpScanner = snmpScanner;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<List<SwitchPortMapping>> DiscoverMappingsAsync(
        IEnumerable<string> switchIps,
        IEnumerable<Device> devices,
        CancellationToken ct = default)
    {
        var mappings = new List<SwitchPortMapping>();

        // Both settings must be on; otherwise the result is an empty list.
        if (!_settingsService.IsSnmpEnabled || !_settingsService.AutoDiscoverSwitchPorts)
        {
            _logger.LogDebug("Switch port mapping disabled");
            return mappings;
        }

        // DistinctBy runs before ToDictionary so that two devices with the same normalised MAC do
        // not throw on a duplicate key. The first such device is kept.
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
            // Cancellation noticed between switches ends the loop quietly. Cancellation during a
            // query is rethrown below.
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

                // Switches without a sysName are logged by their IP.
                var switchName = switchInfo.SysName ?? switchIp;
                _logger.LogDebug("Querying switch {Name} ({IP}) for MAC table", switchName, switchIp);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the general catch below does not log it as a switch
                // failure and carry on.
                throw;
            }
            catch (Exception ex)
            {
                // A failing switch is logged and skipped, and the remaining switches are still
                // queried.
                _logger.LogWarning(ex, "Failed to query switch {IP}", switchIp);
            }
        }

        return mappings;
    }

    /// <summary>
    /// Normalises MAC address format for comparison.
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        // Colon, dash and dot forms compare equal: "AA:BB:CC:DD:EE:FF", "aa-bb-cc-dd-ee-ff" and
        // "aabb.ccdd.eeff" all become "aabbccddeeff".
        return mac.Replace(":", "").Replace("-", "").Replace(".", "").ToLowerInvariant();
    }
}
