/*
 * Identifies a Philips Hue bridge from its vendor string or advertised services, and reads bridge
 * details from an HTTP GET of /api/config. EnrichAsync bounds that request with a timeout linked
 * to the caller's token, parses the JSON reply, and maps the model ID, software version, bridge ID
 * and a user-chosen name into a VendorDeviceInfo. Any failure, including the timeout, is logged at
 * debug level and yields null. GetUrls offers only the bridge's root page.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string (Philips or Signify) or the Hue mDNS service. Enrichment reads the
/// bridge's public configuration at /api/config, which needs no app key.
/// </summary>
public class PhilipsHueVendorProfile : IVendorProfile
{
    /// <summary>
    /// After three seconds the linked token source cancels GetStringAsync, and the exception that
    /// follows is turned into a null result by the catch below.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
    private readonly HttpClient _httpClient;
    private readonly ILogger<PhilipsHueVendorProfile> _logger;

    public PhilipsHueVendorProfile(HttpClient httpClient, ILogger<PhilipsHueVendorProfile> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public string VendorName => "Philips Hue";
    /// <summary>
    /// Priority 25 ranks this profile above BasicProfile's 0.
    /// </summary>
    public int Priority => 25;

    /// <summary>
    /// Either test is enough on its own. Null or empty strings simply fail their test, and
    /// mdnsProperties is never read.
    /// </summary>
    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        (!string.IsNullOrEmpty(vendor) && (vendor.Contains("philips", StringComparison.OrdinalIgnoreCase) ||
                                           vendor.Contains("signify", StringComparison.OrdinalIgnoreCase))) ||
        (!string.IsNullOrEmpty(services) && services.Contains("_hue._tcp", StringComparison.OrdinalIgnoreCase));

    public async Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Linking the token sources means a caller cancellation or the timeout, whichever
            // comes first, stops the request.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(RequestTimeout);
            var json = await _httpClient.GetStringAsync($"http://{ipAddress}/api/config", cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // An absent key gives null. A present key that is neither a string nor JSON null makes
            // GetString throw, which fails the whole enrichment.
            string? Field(string name) => doc.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;

            // The bridge's default name says nothing about where it is.
            var name = Field("name");
            // A modelid of "ABC" gives "Hue Bridge (ABC)", and a missing or null modelid gives
            // plain "Hue Bridge". A name equal to "Philips hue" in any letter case is dropped to
            // null.
            return new VendorDeviceInfo(
                null,
                Field("modelid") is { } modelId ? $"Hue Bridge ({modelId})" : "Hue Bridge",
                "Lighting Bridge",
                Field("swversion"),
                Field("bridgeid"),
                string.Equals(name, "Philips hue", StringComparison.OrdinalIgnoreCase) ? null : name,
                null);
        }
        catch (Exception ex)
        {
            // Network, HTTP and JSON errors all end here, so callers see only null.
            _logger.LogDebug(ex, "Hue bridge config query failed for {IP}", ipAddress);
            return null;
        }
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        yield return new DeviceUrl($"http://{ipAddress}/", "Hue Bridge");
    }
}
