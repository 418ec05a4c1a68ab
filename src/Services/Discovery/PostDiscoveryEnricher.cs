using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.SNMP;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Enriches discovered devices with additional info via banner grabbing, SMB, and SNMP queries.
/// </summary>
public class PostDiscoveryEnricher : IPostDiscoveryEnricher, IDisposable
{
    private readonly INameScoringService _nameScoringService;
    private readonly IBannerGrabber _bannerGrabber;
    private readonly ISmbScanner _smbScanner;
    private readonly ISnmpScanner _snmpScanner;
    private readonly ISnmpSettingsService _snmpSettings;
    private readonly ISnmpProfileRegistry _snmpProfileRegistry;
    private readonly ISwitchPortMapper _switchPortMapper;
    private readonly ISddpScanner _sddpScanner;
    private readonly IOvrCEnricher _ovrcEnricher;
    private readonly ITeslaWallConnectorEnricher _teslaEnricher;
    private readonly ISenseEnergyMonitorEnricher _senseEnricher;
    private readonly IDhcpHostnameEnricher _dhcpHostnameEnricher;
    private readonly IDeviceClassifier _deviceClassifier;
    private readonly IScanPerformanceLogger _perfLogger;
    private readonly ILogger<PostDiscoveryEnricher> _logger;

    private readonly SemaphoreSlim _throttle = new(10, 10); // 10 concurrent device enrichments
    private bool _disposed;

    // SMB port constants
    private const int SmbPort = 445;
    private const int NetBiosPort = 139;

    // SDDP cache - fetched once per scan to avoid port 1900 conflicts
    private Dictionary<string, SddpDeviceInfo>? _sddpCache;

    // Member device cache - discovered from network controllers (UniFi, Omada, etc.)
    // Keyed by normalized MAC address for fast lookup when enriching devices
    private Dictionary<string, DiscoveredMemberDevice>? _memberDeviceCache;

    // IPs that answered SNMP in this batch, asked afterwards for their switch port tables
    private ConcurrentBag<string>? _snmpResponders;

    public PostDiscoveryEnricher(
        INameScoringService nameScoringService,
        IBannerGrabber bannerGrabber,
        ISmbScanner smbScanner,
        ISnmpScanner snmpScanner,
        ISnmpSettingsService snmpSettings,
        ISnmpProfileRegistry snmpProfileRegistry,
        ISwitchPortMapper switchPortMapper,
        ISddpScanner sddpScanner,
        IOvrCEnricher ovrcEnricher,
        ITeslaWallConnectorEnricher teslaEnricher,
        ISenseEnergyMonitorEnricher senseEnricher,
        IDhcpHostnameEnricher dhcpHostnameEnricher,
        IDeviceClassifier deviceClassifier,
        IScanPerformanceLogger perfLogger,
        ILogger<PostDiscoveryEnricher> logger)
    {
        _nameScoringService = nameScoringService;
        _bannerGrabber = bannerGrabber;
        _smbScanner = smbScanner;
        _snmpScanner = snmpScanner;
        _snmpSettings = snmpSettings;
        _snmpProfileRegistry = snmpProfileRegistry;
        _switchPortMapper = switchPortMapper;
        _sddpScanner = sddpScanner;
        _ovrcEnricher = ovrcEnricher;
        _teslaEnricher = teslaEnricher;
        _senseEnricher = senseEnricher;
        _dhcpHostnameEnricher = dhcpHostnameEnricher;
        _deviceClassifier = deviceClassifier;
        _perfLogger = perfLogger;
        _logger = logger;
    }

    public async Task EnrichAllAsync(IEnumerable<Device> devices, CancellationToken cancellationToken = default)
    {
        var deviceList = devices.ToList();
        if (deviceList.Count == 0)
            return;

        _logger.LogInformation("Starting post-discovery enrichment for {Count} devices", deviceList.Count);
        _perfLogger.LogEvent("Enrichment.Started", $"{deviceList.Count} devices");

        // Initialize shared member device cache - populated by vendor SNMP profiles, used to identify child devices
        _memberDeviceCache = new Dictionary<string, DiscoveredMemberDevice>(StringComparer.OrdinalIgnoreCase);
        _snmpResponders = new ConcurrentBag<string>();

        // SDDP pre-fetch: query this phase separately to avoid port 1900 conflict with per-device UDP polling
        using (_perfLogger.TimeOperation("Enrichment.SddpPrefetch"))
        {
            // Must finish before the per-device loop starts, since EnrichDeviceAsync reads only
            // this cache and never queries SDDP itself.
            await PrefetchSddpDataAsync(cancellationToken).ConfigureAwait(false);
        }

        // Apply shared DHCP hostname enricher once
        using (_perfLogger.TimeOperation("Enrichment.DhcpHostname"))
        {
            // The DHCP and OvrC passes take the whole list and run before per-device enrichment,
            // so their results are already on each device when name scoring runs in the finalize
            // step.
            await _dhcpHostnameEnricher.EnrichDevicesAsync(deviceList, cancellationToken).ConfigureAwait(false);
        }

        // Batch Ovrc enrichment once
        using (_perfLogger.TimeOperation("Enrichment.OvrC"))
        {
            await _ovrcEnricher.EnrichDevicesAsync(deviceList, cancellationToken).ConfigureAwait(false);
        }

        // Now enrich each device individually
        using (_perfLogger.TimeOperation("Enrichment.All", $"{deviceList.Count} devices"))
        {
            // All tasks start at once, but EnrichWithThrottleAsync lets at most 10 run past the
            // semaphore; with 50 devices, 40 wait at any moment until a slot frees.
            var tasks = deviceList.Select(d => EnrichWithThrottleAsync(d, cancellationToken));
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        // Post-enrichment sweep: retry applying member device cache for devices missed during
        // the parallel enrichment loop. Controller SNMP data (e.g. UniFi) can arrive after a
        // child device's enrichment already ran, causing a build-order race where the name goes
        // unresolved. Re-running here once all enrichment is complete eliminates the race.
        if (_memberDeviceCache.Count > 0)
        {
            // Runs only after every per-device task has completed, so the cache holds everything
            // every controller reported.
            using (_perfLogger.TimeOperation("Enrichment.ApplyMemberDevices"))
            {
                await ApplyMemberDeviceCacheAsync(deviceList, cancellationToken).ConfigureAwait(false);
            }
        }

        // Switch port mapping: the devices that answered SNMP are asked on which port they learnt each
        // device's MAC (SwitchPortMapper does nothing unless AutoDiscoverSwitchPorts is on too).
        if (!_snmpResponders.IsEmpty)
        {
            using (_perfLogger.TimeOperation("Enrichment.SwitchPorts"))
            {
                var mappings = await _switchPortMapper.DiscoverMappingsAsync(_snmpResponders.Distinct(), deviceList, cancellationToken).ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    foreach (var mapping in mappings)
                    {
                        var portJson = JsonSerializer.Serialize(new SwitchPortInfo
                        {
                            SwitchName = mapping.SwitchName,
                            SwitchIp = mapping.SwitchIpAddress,
                            PortName = mapping.PortName,
                            VlanId = mapping.VlanId
                        }, SwitchPortJsonContext.Default.SwitchPortInfo);
                        foreach (var device in deviceList.Where(d => d.MacAddress == mapping.DeviceMacAddress))
                            device.SwitchPort = portJson;
                    }
                });
            }
        }

        // Clear caches after enrichment to free memory
        _sddpCache = null;
        // EnrichDeviceAsync reads these fields directly; a later direct call with no batch running
        // sees null, skips SDDP and does not cache member devices.
        _memberDeviceCache = null;
        _snmpResponders = null;

        _perfLogger.LogEvent("Enrichment.Complete", $"{deviceList.Count} devices enriched");
        _logger.LogInformation("Post-discovery enrichment complete");
    }

    /// <summary>
    /// Pre-fetches SDDP device details in a single batch before per-device enrichment.
    /// This avoids port 1900 conflicts when multiple enrichers try to use SDDP simultaneously.
    /// </summary>
    private async Task PrefetchSddpDataAsync(CancellationToken cancellationToken)
    {
        try
        {
            var sddpDevices = await _sddpScanner.DiscoverWithDetailsAsync(cancellationToken)
                .ConfigureAwait(false);

            // ToDictionary throws on a repeated IP; the catch below then leaves the whole cache
            // empty, so every device goes without SDDP data for this scan.
            _sddpCache = sddpDevices.ToDictionary(
                d => d.IpAddress,
                d => d,
                StringComparer.OrdinalIgnoreCase);

            _logger.LogInformation("SDDP prefetch complete: {Count} devices with details", _sddpCache.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SDDP prefetch failed");
            // An empty cache rather than null, so per-device lookups simply miss and enrichment
            // continues without SDDP data.
            _sddpCache = new Dictionary<string, SddpDeviceInfo>();
        }
    }

    /// <summary>
    /// A fast pass with no network I/O: it only parses data already on the device, scores names and
    /// classifies, so the UI can show names before the slower EnrichAllAsync runs.
    /// </summary>
    public async Task EnrichAllImmediateAsync(IEnumerable<Device> devices, CancellationToken cancellationToken = default)
    {
        var deviceList = devices.ToList();
        if (deviceList.Count == 0)
            return;

        _logger.LogInformation("Starting immediate enrichment for {Count} devices (no banner grabbing)", deviceList.Count);
        _perfLogger.LogEvent("Enrichment.Immediate.Started", $"{deviceList.Count} devices");

        // Run immediate enrichment synchronously to ensure names are set before UI refresh
        using (_perfLogger.TimeOperation("Enrichment.Immediate", $"{deviceList.Count} devices"))
        {
            // The whole list is processed in one UI-thread callback, because Device raises
            // property-change notifications that the UI binds to.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var device in deviceList)
                {
                    // Cancellation stops the loop but does not throw, so the devices already
                    // processed keep their names and the rest are left as they were.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // Capture DeviceName BEFORE TxtRecordParser to detect if DNS provided a name
                    var nameBeforeTxtParsing = device.DeviceName;

                    // Parse TXT records first - this provides the highest priority name hints
                    // from mDNS/Bonjour discovery (e.g., displayName, fn fields from Chromecast)
                    TxtRecordParser.ApplyToDevice(device);

                    // Apply cheap name scoring using available data (DNS, NetBIOS, mDNS, TXT, etc.)
                    _nameScoringService.ApplyNameScoring(device);

                    // Apply device classification
                    _deviceClassifier.ApplyClassification(device);

                    // The debug entry is written only when neither DNS nor the TXT, scoring and
                    // classification steps produced a name.
                    if (string.IsNullOrEmpty(nameBeforeTxtParsing) && string.IsNullOrEmpty(device.DeviceName))
                    {
                        _logger.LogDebug("Device {IP} has no name after enrichment (Vendor={Vendor})",
                            device.IpAddress, device.Vendor);
                    }
                }
            });
        }

        _perfLogger.LogEvent("Enrichment.Immediate.Complete", $"{deviceList.Count} devices");
        _logger.LogInformation("Immediate enrichment complete - devices have names and types");
    }

    /// <summary>
    /// Network probes run off the UI thread. Every change to Device is gathered into locals and
    /// applied in one UI-thread block at the end, so the UI never sees a half-applied result.
    /// </summary>
    public async Task EnrichDeviceAsync(Device device, CancellationToken cancellationToken = default)
    {
        try
        {
            // Apply TXT record parsing on UI thread (Device is ObservableObject, mutate on UI thread for safety)
            using (_perfLogger.TimeOperation("Enrich.TxtParse", device.IpAddress))
            {
                // Parsed before banners, SMB and SNMP so their later checks see any model or name
                // that TXT records supplied.
                await Dispatcher.UIThread.InvokeAsync(() => TxtRecordParser.ApplyToDevice(device));
            }

            // Banner grabbing for devices with open ports
            string? bannersJson = null;
            string? detectedOS = null;
            if (!string.IsNullOrWhiteSpace(device.OpenPorts))
            {
                using (_perfLogger.TimeOperation("Enrich.BannerGrab", device.IpAddress))
                {
                    var banners = await _bannerGrabber.GrabBannersAsync(device, cancellationToken).ConfigureAwait(false);
                    if (banners.Count > 0)
                    {
                        bannersJson = JsonSerializer.Serialize(banners, PerceptronJsonContext.Default.ListServiceBanner);
                        detectedOS = _bannerGrabber.InferOperatingSystem(banners);
                        _logger.LogDebug("Grabbed {Count} banners from {IP}, OS={OS}", banners.Count, device.IpAddress, detectedOS);
                    }
                }
            }

            // SMB info for Windows devices
            SmbInfo? smbInfo = null;
            if (HasSmbPort(device))
            {
                using (_perfLogger.TimeOperation("Enrich.SmbScan", device.IpAddress))
                {
                    smbInfo = await _smbScanner.GetSmbInfoAsync(device.IpAddress, cancellationToken).ConfigureAwait(false);
                    if (smbInfo != null)
                    {
                        _logger.LogDebug("SMB info from {IP}: Computer={Computer}, Domain={Domain}",
                            device.IpAddress, smbInfo.ComputerName, smbInfo.Domain);
                    }
                }
            }

            // SNMP info for network devices
            SnmpDeviceInfo? snmpInfo = null;
            VendorSnmpData? vendorSnmpData = null;
            if (_snmpSettings.IsSnmpEnabled)
            {
                using (_perfLogger.TimeOperation("Enrich.SnmpScan", device.IpAddress))
                {
                    snmpInfo = await _snmpScanner.GetSystemInfoAsync(device.IpAddress, cancellationToken).ConfigureAwait(false);
                    if (snmpInfo != null)
                    {
                        _snmpResponders?.Add(device.IpAddress);
                        _logger.LogDebug("SNMP info from {IP}: Name={Name}, Descr={Descr}",
                            device.IpAddress, snmpInfo.SysName, snmpInfo.SysDescr?[..Math.Min(50, snmpInfo.SysDescr?.Length ?? 0)]);

                        // Fetch vendor-specific data from the SNMP profile registry
                        using (_perfLogger.TimeOperation("Enrich.SnmpVendorProfile", device.IpAddress))
                        {
                            vendorSnmpData = await _snmpProfileRegistry.GetExtendedDataAsync(
                                device.IpAddress, snmpInfo, cancellationToken).ConfigureAwait(false);

                            if (vendorSnmpData != null)
                            {
                                _logger.LogDebug("Vendor SNMP profile '{Profile}' applied for {IP}: Name={Name}, Model={Model}",
                                    vendorSnmpData.ProfileId, device.IpAddress, vendorSnmpData.DeviceName, vendorSnmpData.Model);

                                // Cache member devices for child detection
                                if (vendorSnmpData.MemberDevices.Count > 0 && _memberDeviceCache != null)
                                {
                                    lock (_memberDeviceCache)
                                    {
                                        foreach (var (mac, memberDevice) in vendorSnmpData.MemberDevices)
                                        {
                                            // Several devices run in parallel here, so this
                                            // dictionary write is locked. For a repeated MAC, the
                                            // controller enriched last wins.
                                            _memberDeviceCache[NormalizeMac(mac)] = memberDevice;
                                        }
                                    }
                                    _logger.LogInformation("Cached {Count} member devices from {IP} via {Profile}",
                                        vendorSnmpData.MemberDevices.Count, device.IpAddress, vendorSnmpData.ProfileId);
                                }
                            }
                        }
                    }
                }
            }

            // Query cached SDDP data (pre-fetched in batch by EnrichAllAsync to avoid port conflicts)
            SddpDeviceInfo? sddpInfo = null;
            // Keyed by IP, ignoring case. A device missing from the prefetch simply gets no SDDP
            // data.
            if (_sddpCache != null && _sddpCache.TryGetValue(device.IpAddress, out var cachedSddp))
            {
                sddpInfo = cachedSddp;
                _logger.LogDebug("SDDP info for {IP}: Name={Name}, Manufacturer={Mfr}, Model={Model}",
                    device.IpAddress, sddpInfo.DeviceName, sddpInfo.Manufacturer, sddpInfo.Model);
            }

            // Tesla Wall Connector enrichment
            if (_teslaEnricher.IsTeslaDevice(device))
            {
                using (_perfLogger.TimeOperation("Enrich.Tesla", device.IpAddress))
                {
                    await _teslaEnricher.EnrichDeviceAsync(device, cancellationToken).ConfigureAwait(false);
                }
            }

            // Sense Energy Monitor enrichment
            if (_senseEnricher.IsSenseDevice(device))
            {
                _senseEnricher.EnrichDevice(device);
            }

            // Apply all results on UI thread (Device is ObservableObject, mutate on UI thread for safety)
            using (_perfLogger.TimeOperation("Enrich.Finalize", device.IpAddress))
            {
                // Later sources only fill fields that are still empty, so the order SMB, SNMP,
                // vendor SNMP, then SDDP decides which source wins for Model and DetectedOS; only a
                // vendor profile's model goes before the word taken from sysDescr.
                await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Apply banner results - always set ServiceBanners when we grabbed them
                // This overwrites any stale data from previous scans
                if (bannersJson != null)
                {
                    device.ServiceBanners = bannersJson;
                    if (!string.IsNullOrEmpty(detectedOS) && string.IsNullOrEmpty(device.DetectedOS))
                    {
                        device.DetectedOS = detectedOS;
                    }
                }

                // Apply SMB results
                if (smbInfo != null)
                {
                    if (!string.IsNullOrEmpty(smbInfo.ComputerName))
                    {
                        device.SmbName = smbInfo.ComputerName;
                    }
                    if (!string.IsNullOrEmpty(smbInfo.Domain))
                    {
                        device.SmbDomain = smbInfo.Domain;
                    }
                    if (string.IsNullOrEmpty(device.DetectedOS))
                    {
                        // An SMB reply on 445 or 139 counts as a Windows hint only when no banner
                        // already set an OS.
                        device.DetectedOS = "Windows";
                    }
                }

                // Apply SNMP results (standard SNMP - sysDescr, sysName, sysLocation, uptime)
                if (snmpInfo != null)
                {
                    if (!string.IsNullOrEmpty(snmpInfo.SysDescr))
                    {
                        device.SnmpSysDescr = snmpInfo.SysDescr;
                    }
                    if (!string.IsNullOrEmpty(snmpInfo.SysName))
                    {
                        device.SnmpSysName = snmpInfo.SysName;
                    }
                    if (!string.IsNullOrEmpty(snmpInfo.SysLocation))
                    {
                        device.SnmpSysLocation = snmpInfo.SysLocation;
                    }
                    if (snmpInfo.SysUpTime.HasValue)
                    {
                        device.SnmpUptime = FormatUptime(snmpInfo.SysUpTime.Value);
                    }
                    // Use SNMP description to help identify model if still missing and no vendor profile gives one
                    if (string.IsNullOrEmpty(device.Model) && string.IsNullOrEmpty(vendorSnmpData?.Model) && !string.IsNullOrEmpty(snmpInfo.SysDescr))
                    {
                        // Tried before the SDDP model, so a word taken from sysDescr keeps it from setting Model.
                        var extractedModel = ExtractModelFromSnmpDescription(snmpInfo.SysDescr);
                        if (!string.IsNullOrEmpty(extractedModel))
                        {
                            device.Model = extractedModel;
                        }
                    }

                    // Store for HTML report (standard SNMP data)
                    AddToRawDiscoveryData(device, "snmp", snmpInfo, PerceptronJsonContext.Default.SnmpDeviceInfo);
                }

                // Apply Vendor-specific SNMP results (higher priority - more specific data)
                if (vendorSnmpData != null)
                {
                    // Device name from vendor profile takes priority if available
                    if (!string.IsNullOrEmpty(vendorSnmpData.DeviceName))
                    {
                        // The vendor name overwrites the standard sysName set just above, unlike
                        // Model, serial and firmware, which are filled only when empty.
                        device.SnmpSysName = vendorSnmpData.DeviceName;
                    }

                    // Model from vendor profile (e.g., "ER605")
                    if (string.IsNullOrEmpty(device.Model) && !string.IsNullOrEmpty(vendorSnmpData.Model))
                    {
                        device.Model = vendorSnmpData.Model;
                    }

                    // Serial number for warranty tracking
                    if (string.IsNullOrEmpty(device.SerialNumber) && !string.IsNullOrEmpty(vendorSnmpData.SerialNumber))
                    {
                        device.SerialNumber = vendorSnmpData.SerialNumber;
                    }

                    // Firmware version
                    if (string.IsNullOrEmpty(device.FirmwareVersion) && !string.IsNullOrEmpty(vendorSnmpData.FirmwareVersion))
                    {
                        device.FirmwareVersion = vendorSnmpData.FirmwareVersion;
                    }

                    _logger.LogDebug("Applied vendor SNMP data to {IP}: Profile={Profile}, Name={Name}, Model={Model}",
                        device.IpAddress, vendorSnmpData.ProfileId, vendorSnmpData.DeviceName, vendorSnmpData.Model);
                }

                // Apply SDDP results (pre-fetched by EnrichAllAsync to avoid port conflicts)
                // Use SDDP for vendor/model info when available
                if (sddpInfo != null)
                {
                    // Manufacturer - set if we don't already have good vendor info
                    if (!string.IsNullOrEmpty(sddpInfo.Manufacturer))
                    {
                        // Only set if current vendor is empty or just "Unknown"
                        if (string.IsNullOrEmpty(device.Vendor) || device.Vendor == "Unknown")
                        {
                            device.Vendor = sddpInfo.Manufacturer;
                        }
                    }
                    // Model - set if we don't already have it
                    if (string.IsNullOrEmpty(device.Model) && !string.IsNullOrEmpty(sddpInfo.Model))
                    {
                        device.Model = sddpInfo.Model;
                    }
                    // Device name from SDDP can help with naming
                    if (!string.IsNullOrEmpty(sddpInfo.DeviceName) && string.IsNullOrEmpty(device.UpnpName))
                    {
                        device.UpnpName = sddpInfo.DeviceName;
                    }

                    // Store SDDP data in RawDiscoveryData for HTML report
                    AddToRawDiscoveryData(device, "sddp", sddpInfo, PerceptronJsonContext.Default.SddpDeviceInfo);

                    _logger.LogDebug("Applied SDDP data to {IP}: Vendor={Vendor}, Model={Model}, Name={Name}",
                        device.IpAddress, sddpInfo.Manufacturer, sddpInfo.Model, sddpInfo.DeviceName);
                }

                // Apply name scoring once with all enriched data
                _nameScoringService.ApplyNameScoring(device);

                // Apply device classification
                _deviceClassifier.ApplyClassification(device);
            });
            }

            _logger.LogDebug("Enriched device {IP}: Type={Type}, Confidence={Conf}%",
                device.IpAddress, device.DeviceType, device.ClassificationConfidence);
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown
        }
        catch (Exception ex)
        {
            // A failure in one device is logged and swallowed, so one bad host does not stop the
            // batch.
            _logger.LogWarning(ex, "Failed to enrich device {IP}", device.IpAddress);
        }
    }

    private async Task EnrichWithThrottleAsync(Device device, CancellationToken cancellationToken)
    {
        // If cancelled while waiting, WaitAsync throws before the try block, so Release is never
        // called for a slot it never took.
        await _throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnrichDeviceAsync(device, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _throttle.Release();
        }
    }

    /// <summary>
    /// Adds enrichment data to device's RawDiscoveryData JSON.
    /// </summary>
    internal static void AddToRawDiscoveryData<T>(Device device, string key, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        try
        {
            // Serialized first, so a failure here leaves RawDiscoveryData unchanged.
            var element = JsonSerializer.SerializeToElement(value, typeInfo);

            if (string.IsNullOrEmpty(device.RawDiscoveryData))
            {
                var dict = new Dictionary<string, JsonElement> { [key] = element };
                device.RawDiscoveryData = JsonSerializer.Serialize(dict, PerceptronJsonContext.Default.DictionaryStringJsonElement);
            }
            else
            {
                // Other keys already present are kept and only this key is replaced. If the stored
                // text is not a JSON object, the catch leaves it as it was.
                var dict = JsonSerializer.Deserialize(device.RawDiscoveryData, PerceptronJsonContext.Default.DictionaryStringJsonElement)
                           ?? new Dictionary<string, JsonElement>();
                dict[key] = element;
                device.RawDiscoveryData = JsonSerializer.Serialize(dict, PerceptronJsonContext.Default.DictionaryStringJsonElement);
            }
        }
        catch
        {
            // Best effort - don't fail enrichment if JSON manipulation fails
        }
    }

    /// <summary>
    /// Extracts a device model hint from the SNMP sysDescr.
    /// Many network devices include their model name in the system description.
    /// </summary>
    private static string? ExtractModelFromSnmpDescription(string sysDescr)
    {
        if (string.IsNullOrWhiteSpace(sysDescr))
            return null;

        // Try to extract model from the first word of the description
        var parts = sysDescr.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;

        var firstPart = parts[0];

        // If first part looks like a version number, skip it
        if (char.IsDigit(firstPart[0]) || (firstPart.StartsWith("v", StringComparison.OrdinalIgnoreCase) && firstPart.Length > 1 && char.IsDigit(firstPart[1])))
            return null;

        // Return the first word if it's not a generic OS name
        var lower = firstPart.ToLowerInvariant();
        // Generic kernel names are not models: "Linux router 5.4" gives null.
        if (lower is "linux" or "windows" or "darwin" or "freebsd")
            return null;

        return firstPart;
    }

    /// <summary>
    /// Checks if device has SMB/NetBIOS ports open.
    /// </summary>
    private static bool HasSmbPort(Device device)
    {
        if (string.IsNullOrWhiteSpace(device.OpenPorts))
            return false;

        try
        {
            // OpenPorts holds a JSON list of port entries; unparseable text means false rather
            // than an error.
            var ports = JsonSerializer.Deserialize(device.OpenPorts, PortScanJsonContext.Default.ListOpenPort);
            if (ports == null)
                return false;

            return ports.Any(p => p.Port == SmbPort || p.Port == NetBiosPort);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Formats SNMP uptime as a human-readable string.
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        // Whole days are truncated and the remaining hours shown: 1.5 days gives "1 day, 12h", 3
        // days 4 hours gives "3 days, 4h". Minutes are dropped once past a day.
        if (uptime.TotalDays >= 1)
        {
            var days = (int)uptime.TotalDays;
            var hours = uptime.Hours;
            return days == 1 ? $"{days} day, {hours}h" : $"{days} days, {hours}h";
        }
        if (uptime.TotalHours >= 1)
        {
            // 2 hours 5 minutes gives "2h 5m"; under an hour only minutes show, so 45 seconds
            // gives "0m".
            return $"{(int)uptime.TotalHours}h {uptime.Minutes}m";
        }
        return $"{uptime.Minutes}m";
    }

    /// <summary>
    /// Applies cached member device data (from controllers like UniFi) to devices that were
    /// missed during the initial enrichment loop.
    /// </summary>
    private async Task ApplyMemberDeviceCacheAsync(IList<Device> devices, CancellationToken cancellationToken)
    {
        if (_memberDeviceCache == null || _memberDeviceCache.Count == 0)
            return;

        var applied = 0;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var device in devices)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (string.IsNullOrEmpty(device.MacAddress))
                    continue;

                var normalizedMac = NormalizeMac(device.MacAddress);
                // Devices whose MAC is not in the cache are left alone. Devices already matched in
                // the parallel loop are matched again and rescored.
                if (!_memberDeviceCache.TryGetValue(normalizedMac, out var memberDevice))
                    continue;

                if (!string.IsNullOrEmpty(memberDevice.DeviceName))
                {
                    // The controller's name overwrites any sysName the device reported itself.
                    device.SnmpSysName = memberDevice.DeviceName;
                    _logger.LogDebug("Applied member device name to {IP}: {Name} (from controller)",
                        device.IpAddress, memberDevice.DeviceName);
                }
                if (!string.IsNullOrEmpty(memberDevice.Model) && string.IsNullOrEmpty(device.Model))
                    device.Model = memberDevice.Model;
                if (!string.IsNullOrEmpty(memberDevice.SerialNumber) && string.IsNullOrEmpty(device.SerialNumber))
                    device.SerialNumber = memberDevice.SerialNumber;
                // The vendor comes from the Properties bag under the key "Vendor" and replaces
                // only an empty or "Unknown" vendor.
                if (memberDevice.Properties.TryGetValue("Vendor", out var vendor))
                    if (string.IsNullOrEmpty(device.Vendor) || device.Vendor == "Unknown")
                        device.Vendor = vendor;

                // Rescored because SnmpSysName or Model may have changed after the scoring in
                // EnrichDeviceAsync.
                _nameScoringService.ApplyNameScoring(device);
                _deviceClassifier.ApplyClassification(device);
                applied++;
            }
        });

        if (applied > 0)
        {
            _logger.LogInformation("Applied member device data to {Count} devices from controller discovery", applied);
        }
    }

    /// <summary>
    /// Normalizes a MAC address for consistent lookup (uppercase, colon-separated).
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        if (string.IsNullOrEmpty(mac))
            return string.Empty;

        // Removes ':', '-' and '.' so all three formats match: "aa-bb-cc-dd-ee-ff" and
        // "aabb.ccdd.eeff" both become "AA:BB:CC:DD:EE:FF".
        var clean = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        if (clean.Length == 12)
        {
            return string.Join(":", Enumerable.Range(0, 6).Select(i => clean.Substring(i * 2, 2)));
        }
        // Input that is not 12 characters once cleaned is only uppercased, so it matches only the
        // same odd form.
        return mac.ToUpperInvariant();
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _throttle.Dispose();
            _disposed = true;
        }
    }
}
