/*
 * Identifies a Roku device from its vendor string or its "_roku" service, and reads the ECP
 * device-info XML on port 8060. EnrichAsync bounds the request with a three-second timeout linked
 * to the caller's token, and treats missing or empty elements as absent so that fallbacks apply.
 * It then builds a VendorDeviceInfo. Any failure is logged at debug level and returns null.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string or the Roku mDNS service. Enrichment reads the External Control Protocol
/// (ECP) device-info document on port 8060.
/// </summary>
public class RokuVendorProfile : IVendorProfile
{
    /// <summary>
    /// When this limit passes, the linked token cancels the request and the catch below returns
    /// null.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
    private readonly HttpClient _httpClient;
    private readonly ILogger<RokuVendorProfile> _logger;

    public RokuVendorProfile(HttpClient httpClient, ILogger<RokuVendorProfile> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public string VendorName => "Roku";
    public int Priority => 25;

    /// <summary>
    /// The services test looks for the substring "_roku", so any service type that contains it also
    /// matches.
    /// </summary>
    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        (!string.IsNullOrEmpty(vendor) && vendor.Contains("roku", StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrEmpty(services) && services.Contains("_roku", StringComparison.OrdinalIgnoreCase));

    public async Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(RequestTimeout);
            var xml = await _httpClient.GetStringAsync($"http://{ipAddress}:8060/query/device-info", cts.Token).ConfigureAwait(false);
            // XDocument.Parse throws on text that has no root element, so Root is set whenever
            // this line completes.
            var info = XDocument.Parse(xml).Root!;
            // A missing element and an element with empty text both give null, which lets the ??
            // fallbacks below take over.
            string? Field(string name) => info.Element(name)?.Value is { Length: > 0 } value ? value : null;

            // Only an is-tv value of exactly "true", compared case-sensitively, gives "TV". Any
            // other value, or no value, gives "Streaming Media Player". The user-set location
            // takes precedence over the user-set device name.
            return new VendorDeviceInfo(
                null,
                Field("model-name") ?? "Roku",
                Field("is-tv") == "true" ? "TV" : "Streaming Media Player",
                Field("software-version"),
                Field("serial-number"),
                Field("user-device-location") ?? Field("user-device-name"),
                null);
        }
        catch (Exception ex)
        {
            // Timeouts, HTTP errors and malformed XML all end here with a debug log and a null
            // result.
            _logger.LogDebug(ex, "Roku device-info query failed for {IP}", ipAddress);
            return null;
        }
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        yield return new DeviceUrl($"http://{ipAddress}:8060/", "Roku ECP");
    }
}
