using Microsoft.Extensions.Logging;
using Perceptron.Models;
using System.Text.Json;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Vendor profile for Apple devices. Provides device-type identification and model name resolution
/// from the Apple device catalog based on mDNS TXT records.
/// </summary>
public class AppleVendorProfile : IVendorProfile
{
    private readonly IAppleDeviceLookupService _appleDeviceLookupService;
    private readonly ILogger<AppleVendorProfile> _logger;

    public string VendorName => "Apple";
    public int Priority => 20;

    public AppleVendorProfile(
        IAppleDeviceLookupService appleDeviceLookupService,
        ILogger<AppleVendorProfile> logger)
    {
        _appleDeviceLookupService = appleDeviceLookupService;
        _logger = logger;
    }

    /// <summary>
    /// A "model", "md" or "am" key is enough on its own, so a device from any vendor that carries
    /// one of these TXT keys also matches.
    /// </summary>
    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties)
    {
        // Match Apple devices by vendor name
        if (!string.IsNullOrEmpty(vendor))
        {
            if (vendor.Contains("apple", StringComparison.OrdinalIgnoreCase) ||
                vendor.Contains("beats", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Match Apple devices by mDNS properties indicating Apple hardware
        if (mdnsProperties != null)
        {
            // Apple devices typically have 'model' or 'md' TXT records
            if (mdnsProperties.ContainsKey("model") || mdnsProperties.ContainsKey("md") || mdnsProperties.ContainsKey("am"))
            {
                return true;
            }
        }

        return false;
    }

    public async Task<VendorDeviceInfo?> EnrichAsync(
        string ipAddress,
        Device device,
        IReadOnlyDictionary<string, string>? mdnsProperties = null,
        CancellationToken cancellationToken = default)
    {
        // Every exception, cancellation included, is logged at debug level and turned into null,
        // so enrichment never throws to the caller.
        try
        {
            // Get properties from the parameter or stored in device.Properties as JSON
            IReadOnlyDictionary<string, string>? mdnsProps = mdnsProperties ?? ExtractMdnsPropertiesFromDevice(device);

            if (mdnsProps == null || mdnsProps.Count == 0)
            {
                _logger.LogDebug("No mDNS properties available for Apple device {IP}", ipAddress);
                return null;
            }

            // Extract Apple model identifier from mDNS properties
            var modelId = ExtractAppleModelIdentifier(mdnsProps);

            // Without a model identifier or a catalog hit the result is null, not partial info.
            // Unlike the other profiles there is no fallback.
            if (string.IsNullOrEmpty(modelId))
            {
                _logger.LogDebug("No Apple model identifier found for device {IP}", ipAddress);
                return null;
            }

            // Look up the device in Apple catalog
            var catalogEntry = await _appleDeviceLookupService
                .LookupModelAsync(modelId, cancellationToken)
                .ConfigureAwait(false);

            if (catalogEntry == null)
            {
                _logger.LogDebug("Apple model {ModelId} not found in database for device {IP}", modelId, ipAddress);
                return null;
            }

            _logger.LogDebug("Identified Apple device {IP}: {Name} ({Type})",
                ipAddress, catalogEntry.DeviceName, catalogEntry.DeviceType);

            // ModelIdentifier is always present. Generation and ReleaseYear are added only when
            // the catalog supplies them.
            var extraProperties = new Dictionary<string, string>
            {
                { "ModelIdentifier", modelId }
            };
            if (!string.IsNullOrEmpty(catalogEntry.Generation))
            {
                extraProperties["Generation"] = catalogEntry.Generation;
            }
            // A null ReleaseYear compares false here, so both null and non-positive years are
            // skipped.
            if (catalogEntry.ReleaseYear > 0)
            {
                extraProperties["ReleaseYear"] = catalogEntry.ReleaseYear.Value.ToString();
            }

            // Extract room/device name from mDNS if available
            var roomName = ExtractRoomName(mdnsProps);
            if (!string.IsNullOrEmpty(roomName))
            {
                _logger.LogDebug("Apple device {IP} has room name: {RoomName}", ipAddress, roomName);
            }

            // This profile fills Vendor itself instead of leaving it null.
            return new VendorDeviceInfo(
                Vendor: "Apple, Inc.",
                ModelName: catalogEntry.DeviceName,
                DeviceType: catalogEntry.DeviceType,
                FirmwareVersion: null,
                SerialNumber: null,
                RoomName: roomName,
                ExtraProperties: extraProperties);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to enrich Apple device {IP}", ipAddress);
            return null;
        }
    }

    /// <summary>
    /// Extracts the Apple model identifier from mDNS TXT records.
    /// Apple devices broadcast model info in 'model', 'md', or 'am' TXT records.
    /// </summary>
    private static string? ExtractAppleModelIdentifier(IReadOnlyDictionary<string, string> mdnsProps)
    {
        // Try 'model' property first (most common)
        if (mdnsProps.TryGetValue("model", out var model) && !string.IsNullOrEmpty(model))
        {
            return model;
        }

        // Try 'md' property (Apple TV, HomePod)
        if (mdnsProps.TryGetValue("md", out var md) && !string.IsNullOrEmpty(md))
        {
            return md;
        }

        // Try 'am' property (AirPort)
        if (mdnsProps.TryGetValue("am", out var am) && !string.IsNullOrEmpty(am))
        {
            return am;
        }

        return null;
    }

    /// <summary>
    /// Extracts room/device name from mDNS properties.
    /// </summary>
    private static string? ExtractRoomName(IReadOnlyDictionary<string, string> mdnsProps)
    {
        // Try common room name properties
        if (mdnsProps.TryGetValue("_raop_room", out var room) && !string.IsNullOrEmpty(room))
        {
            return room;
        }

        // Used only when _raop_room is missing or empty.
        if (mdnsProps.TryGetValue("_service_name", out var serviceName) && !string.IsNullOrEmpty(serviceName))
        {
            return serviceName;
        }

        return null;
    }

    /// <summary>
    /// Extracts mDNS properties from a device's Properties JSON or RawDiscoveryData.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ExtractMdnsPropertiesFromDevice(Device device)
    {
        // Try Properties first (JSON dictionary)
        if (!string.IsNullOrWhiteSpace(device.Properties))
        {
            try
            {
                // Properties must be a flat string-to-string map. Non-string values throw, and the
                // catch falls through to RawDiscoveryData, as an empty map does.
                var propsDict = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    device.Properties,
                    PerceptronJsonContext.Default.DictionaryStringString);

                if (propsDict != null && propsDict.Count > 0)
                {
                    return propsDict;
                }
            }
            catch
            {
                // Properties might not be valid JSON dict, try RawDiscoveryData
            }
        }

        // Try RawDiscoveryData second (raw JSON with nested structure)
        return ExtractMdnsPropertiesFromRawData(device.RawDiscoveryData);
    }

    /// <summary>
    /// Extracts mDNS properties from raw discovery data JSON.
    /// Handles multiple possible JSON structures.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ExtractMdnsPropertiesFromRawData(string? rawDiscoveryData)
    {
        if (string.IsNullOrWhiteSpace(rawDiscoveryData))
        {
            return null;
        }

        try
        {
            // Shapes are tried in order: mdns.properties, then top-level properties, then flat
            // model/md/am keys. An "mdns" object without "properties" falls through to the next
            // shape.
            using var doc = JsonDocument.Parse(rawDiscoveryData);

            // Try nested structure first: { "mdns": { "properties": { ... } } }
            if (doc.RootElement.TryGetProperty("mdns", out var mdnsElement))
            {
                if (mdnsElement.TryGetProperty("properties", out var propsElement))
                {
                    // May return an empty dictionary, which EnrichAsync then treats as no
                    // properties.
                    return ParseJsonProperties(propsElement);
                }
            }

            // Try direct structure: { "properties": { ... } }
            if (doc.RootElement.TryGetProperty("properties", out var directProps))
            {
                return ParseJsonProperties(directProps);
            }

            // Try flat structure: { "model": "...", "_services": "..." }
            var dict = new Dictionary<string, string>();
            if (doc.RootElement.TryGetProperty("model", out var modelElement))
            {
                // GetString throws for non-string values. The catch below then discards the whole
                // parse and returns null.
                dict["model"] = modelElement.GetString() ?? string.Empty;
            }
            if (doc.RootElement.TryGetProperty("md", out var mdElement))
            {
                dict["md"] = mdElement.GetString() ?? string.Empty;
            }
            if (doc.RootElement.TryGetProperty("am", out var amElement))
            {
                dict["am"] = amElement.GetString() ?? string.Empty;
            }

            // Null rather than an empty map, so the caller sees one "nothing found" value.
            return dict.Count > 0 ? dict : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a JSON element containing key-value pairs into a dictionary.
    /// </summary>
    private static Dictionary<string, string> ParseJsonProperties(JsonElement element)
    {
        var dict = new Dictionary<string, string>();

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in element.EnumerateObject())
            {
                // JSON null becomes an empty string. Numbers, booleans or nested objects make
                // GetString throw, which the caller's catch turns into null.
                dict[prop.Name] = prop.Value.GetString() ?? string.Empty;
            }
        }

        return dict;
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        // Apple devices typically don't expose web interfaces in this implementation
        yield break;
    }
}
