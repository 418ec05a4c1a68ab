using System.Net.Http;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Interface for fetching Sonos household data from any device on the network.
/// </summary>
public interface ISonosHouseholdService
{
    /// <summary>
    /// Fetches Sonos household data from a single device, returning: IP → device data.
    /// Caches results so that subsequent calls (for other Sonos devices) are instant.
    /// </summary>
    Task<IReadOnlyDictionary<string, SonosDeviceData>?> GetHouseholdDataAsync(
        string anyKnownSonosIp, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears the cached household data. Call when starting a new scan so
    /// speaker/room data reflects the current network state.
    /// </summary>
    void ClearCache();
}

/// <summary>
/// Fetches Sonos household device data from the <c>/support/review</c> diagnostic
/// endpoint available on any Sonos speaker. Extracts zone name, MAC address, serial,
/// firmware, hardware version and SeriesID for every speaker in the household.
/// </summary>
public class SonosHouseholdService : ISonosHouseholdService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    // SeriesID → marketing name mapping
    private static readonly Dictionary<string, string> SeriesIdToModel = new(StringComparer.OrdinalIgnoreCase)
    {
        // Current generation
        ["A100"] = "Sonos One",
        ["A101"] = "Sonos One SL",
        ["A201"] = "Sonos Amp",
        ["A203"] = "Sonos Amp",
        ["C100"] = "Sonos Five",

        // Classic / legacy
        ["P100"] = "Sonos Port",
        ["S1"] = "Sonos Play:1",
        ["S12"] = "Sonos Play:1",
        ["S3"] = "Sonos Play:3",
        ["S5"] = "Sonos Play:5",
        ["S6"] = "Sonos Play:5 (Gen 2)",
        ["S9"] = "Sonos Playbar",
        ["S11"] = "Sonos Playbase",

        // Newer hardware codes
        ["S13"] = "Sonos One",
        ["S14"] = "Sonos Beam",
        ["S15"] = "Sonos Connect",
        ["S16"] = "Sonos Move",
        ["S17"] = "Sonos One SL",
        ["S18"] = "Sonos Arc",
        ["S19"] = "Sonos Port",
        ["S20"] = "Sonos Move",
        ["S21"] = "Sonos Connect:Amp",
        ["S22"] = "Sonos Move 2",
        ["S23"] = "Sonos Era 100",
        ["S24"] = "Sonos Era 300",
        ["S27"] = "Sonos Roam",
        ["S29"] = "Sonos Roam SL",
        ["S31"] = "Sonos Beam (Gen 2)",
        ["S33"] = "Sonos Ray",
        ["S36"] = "Sonos Era 100",
        ["S37"] = "Sonos Era 300",
        ["S38"] = "Sonos Ace",

        // Special
        ["Sub"] = "Sonos Sub",
        ["BOOST"] = "Sonos Boost",
        ["BR100"] = "Sonos Bridge",

        // Legacy ZonePlayer (<ModelNumber> style, used as fallback)
        ["ZP80"] = "Sonos Connect (ZP80)",
        ["ZP90"] = "Sonos Connect",
        ["ZP100"] = "Sonos Connect:Amp",
        ["ZP120"] = "Sonos Connect:Amp",
    };

    private readonly HttpClient _httpClient;
    private readonly ILogger<SonosHouseholdService> _logger;
    /// <summary>
    /// The cached dictionary is handed to every caller as is and replaced, never changed, on
    /// refresh.
    /// </summary>
    private IReadOnlyDictionary<string, SonosDeviceData>? _cachedData;
    /// <summary>
    /// MinValue marks the cache as expired, so it is only read after a non-empty fetch.
    /// </summary>
    private DateTime _cacheExpiry = DateTime.MinValue;
    private readonly object _cacheLock = new();

    public SonosHouseholdService(HttpClient httpClient, ILogger<SonosHouseholdService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<string, SonosDeviceData>?> GetHouseholdDataAsync(
        string anyKnownSonosIp, CancellationToken cancellationToken = default)
    {
        // Return cached data if still valid
        lock (_cacheLock)
        {
            // The expiry is compared in UTC, matching how it is set, so local clock changes do not
            // stretch or cut the five minutes.
            if (_cachedData is not null && DateTime.UtcNow < _cacheExpiry)
            {
                _logger.LogDebug("Returning cached Sonos household data ({Count} devices)", _cachedData.Count);
                return _cachedData;
            }
        }

        // The cache check and the fetch are not under one lock, so concurrent callers that miss
        // the cache each make their own request; the last one to finish sets the cache.
        try
        {
            var url = $"http://{anyKnownSonosIp}:1400/support/review";
            _logger.LogInformation("Fetching Sonos household data from {URL}", url);

            // The linked source lets either the caller's token or the five-second limit cancel the
            // request; both surface as TaskCanceledException and return null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(RequestTimeout);

            var html = await _httpClient.GetStringAsync(url, cts.Token).ConfigureAwait(false);
            // A null return means the fetch failed; an empty dictionary means the page was read
            // but no device with an IP was found.
            if (string.IsNullOrEmpty(html))
            {
                _logger.LogWarning("Empty response from Sonos support/review endpoint");
                return null;
            }

            var deviceData = ParseHouseholdData(html);

            // Only a non-empty parse is cached, so an empty or unparseable page is fetched again
            // on the next call instead of being served for five minutes.
            if (deviceData.Count > 0)
            {
                lock (_cacheLock)
                {
                    _cachedData = deviceData;
                    _cacheExpiry = DateTime.UtcNow + CacheDuration;
                }

                _logger.LogInformation("Sonos household data fetched: {Count} devices", deviceData.Count);
            }

            return deviceData;
        }
        catch (TaskCanceledException)
        {
            _logger.LogDebug("Sonos household fetch timed out for {IP}", anyKnownSonosIp);
            return null;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug("Sonos household fetch failed for {IP}: {Message}", anyKnownSonosIp, ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch Sonos household data from {IP}", anyKnownSonosIp);
            return null;
        }
    }

    public void ClearCache()
    {
        lock (_cacheLock)
        {
            _cachedData = null;
            _cacheExpiry = DateTime.MinValue;
        }
        _logger.LogDebug("Sonos household cache cleared");
    }

    /// <summary>
    /// Parses the HTML response from <c>/support/review</c> to extract per-device data.
    /// 
    /// Each device section starts with <c>&lt;a name="RINCON_..."&gt;ZoneName&lt;/a&gt;</c> and
    /// contains a table with fields: MACAddress, ModelNumber, IPAddress, SerialNumber,
    /// SoftwareVersion, HardwareVersion, SeriesID.
    /// </summary>
    private Dictionary<string, SonosDeviceData> ParseHouseholdData(string html)
    {
        var devices = new Dictionary<string, SonosDeviceData>(StringComparer.OrdinalIgnoreCase);

        // Parse errors are logged and whatever devices were collected so far are still returned.
        try
        {
            // Each device section: <a name="RINCON_XXXX">Zone Name</a> followed by a table
            var sectionPattern = new Regex(
                @"<a\s+name=""(RINCON_[^""]+)""\s*>([^<]+)</a>",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            var sectionMatches = sectionPattern.Matches(html);

            _logger.LogDebug("Found {Count} device sections in Sonos support/review", sectionMatches.Count);

            foreach (Match sectionMatch in sectionMatches)
            {
                var zoneName = sectionMatch.Groups[2].Value.Trim();

                // Find the table content after this anchor
                var tableStart = sectionMatch.Index;
                // This literal needs exactly one space and double quotes, while the section regex
                // allows any whitespace; an anchor matched by the regex but not by this search
                // makes the slice run on into the next device's table.
                var nextAnchor = html.IndexOf("<a name=\"RINCON_", tableStart + 1, StringComparison.OrdinalIgnoreCase);
                var tableEnd = nextAnchor > 0 ? nextAnchor : html.Length;
                // The slice starts at this device's anchor and ends at the next "<a
                // name=\"RINCON_" or the end of the page, so each section holds only one device's
                // table. The search starts one past the match so it never finds the current anchor
                // again.
                var tableSection = html[tableStart..tableEnd];

                // Extract fields from this section
                var fields = ExtractTableFields(tableSection);

                // Sections without an IPAddress are skipped, because the result is keyed by IP; a
                // later section with the same IP, compared case-insensitively, replaces the
                // earlier one.
                if (fields.TryGetValue("IPAddress", out var ip) && !string.IsNullOrEmpty(ip))
                {
                    var deviceData = new SonosDeviceData(
                        ZoneName: zoneName,
                        IpAddress: ip,
                        MacAddress: fields.GetValueOrDefault("MACAddress", ""),
                        SerialNumber: fields.GetValueOrDefault("SerialNumber", ""),
                        SoftwareVersion: fields.GetValueOrDefault("SoftwareVersion", ""),
                        HardwareVersion: fields.GetValueOrDefault("HardwareVersion", ""),
                        SeriesId: fields.GetValueOrDefault("SeriesID", ""));

                    devices[ip] = deviceData;

                    _logger.LogDebug("Parsed Sonos device: {ZoneName} at {IP} (SeriesID: {SeriesID})",
                        zoneName, ip, deviceData.SeriesId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error parsing Sonos household data");
        }

        return devices;
    }

    /// <summary>
    /// Extracts field values from an HTML table section.
    /// Fields are in the format: &lt;td...&gt;FieldName&lt;/td&gt;&lt;td...&gt;Value&lt;/td&gt;
    /// </summary>
    private static Dictionary<string, string> ExtractTableFields(string html)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Match pairs of <td> cells: <td class="infoTableLabel...">FieldName</td><td ...>Value</td>
        var cellPattern = new Regex(
            @"<td[^>]*>\s*(\w+)\s*</td>\s*<td[^>]*>([^<]*)</td>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        foreach (Match match in cellPattern.Matches(html))
        {
            var key = match.Groups[1].Value.Trim();
            var value = match.Groups[2].Value.Trim();

            // The first label wins within a section, so a repeated field name later in the slice
            // never overwrites the value found first.
            if (!string.IsNullOrEmpty(key) && !fields.ContainsKey(key))
            {
                fields[key] = value;
            }
        }

        return fields;
    }

    /// <summary>
    /// Maps a Sonos SeriesID to its marketing model name using the built-in dictionary.
    /// Returns "Sonos Speaker" for an empty SeriesID and "Sonos (SeriesID)" if the SeriesID is unknown.
    /// </summary>
    public static string MapSeriesIdToModel(string seriesId)
    {
        if (string.IsNullOrEmpty(seriesId))
            return "Sonos Speaker";

        if (SeriesIdToModel.TryGetValue(seriesId, out var model))
            return model;

        // If not in our dictionary, return the Sonos marketing name with SeriesID in parentheses
        return $"Sonos ({seriesId})";
    }
}
