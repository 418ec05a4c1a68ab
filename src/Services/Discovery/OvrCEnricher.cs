using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.OvrC;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Looks each scanned device up in OvrC by MAC address and stores what OvrC knows of it under
/// "ovrc" in RawDiscoveryData, where the inspector finds the device id for outlet control.
/// </summary>
public class OvrCEnricher : IOvrCEnricher
{
    private readonly IOvrCIntegrationManager _ovrcManager;
    private readonly ILogger<OvrCEnricher> _logger;

    public OvrCEnricher(IOvrCIntegrationManager ovrcManager, ILogger<OvrCEnricher> logger)
    {
        _ovrcManager = ovrcManager;
        _logger = logger;
    }

    public async Task EnrichDevicesAsync(IEnumerable<Device> devices, CancellationToken ct = default)
    {
        // ConnectAsync returns false when the integration is disabled or has no credentials.
        if (!_ovrcManager.IsConnected && !await _ovrcManager.ConnectAsync(ct).ConfigureAwait(false))
        {
            return;
        }

        var found = 0;
        await Parallel.ForEachAsync(devices.Where(d => !string.IsNullOrEmpty(d.MacAddress)),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (device, token) =>
            {
                var ovrcDevice = await _ovrcManager.Devices.FindDeviceByMacAsync(device.MacAddress, token).ConfigureAwait(false);
                if (ovrcDevice == null)
                {
                    return;
                }

                var info = new OvrCEnrichmentInfo
                {
                    DeviceId = ovrcDevice.Id,
                    Name = ovrcDevice.Name,
                    Model = ovrcDevice.Model,
                    Manufacturer = ovrcDevice.Manufacturer,
                    LocationId = ovrcDevice.LocationId,
                    DeviceType = ovrcDevice.DeviceType
                };
                var section = JsonSerializer.SerializeToElement(new OvrCDeviceEnrichmentData { Ovrc = info }, OvrCJsonContext.Default.OvrCDeviceEnrichmentData);

                try
                {
                    // Other sections already in RawDiscoveryData are kept; only "ovrc" is replaced.
                    var data = string.IsNullOrEmpty(device.RawDiscoveryData)
                        ? new Dictionary<string, JsonElement>()
                        : JsonSerializer.Deserialize(device.RawDiscoveryData, PerceptronJsonContext.Default.DictionaryStringJsonElement) ?? new();
                    data["ovrc"] = section.GetProperty("ovrc");
                    device.RawDiscoveryData = JsonSerializer.Serialize(data, PerceptronJsonContext.Default.DictionaryStringJsonElement);
                    Interlocked.Increment(ref found);
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "OvrC: raw discovery data of {Ip} is not a JSON object", device.IpAddress);
                }
            }).ConfigureAwait(false);

        _logger.LogInformation("OvrC: matched {Count} scanned devices", found);
    }
}
