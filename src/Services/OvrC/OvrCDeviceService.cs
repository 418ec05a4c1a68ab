/*
 * Looks up OvrC cloud records over HTTP. Locations are paged from the v1 API, a MAC address search
 * calls the v3 find endpoint with a location ID as its search origin, and renames go out as a PUT.
 * Every request first gets a bearer token from the auth service and sends the api key header.
 * Failures are logged, raised through OnError and returned as an empty list, null or false rather
 * than thrown; cancellation is the exception and still propagates. The first location's ID is kept
 * in memory after the first MAC lookup and reused until ClearCachedSearchOrigin drops it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.OvrC;

public class OvrCDeviceService : IOvrCDeviceService
{
    /// <summary>
    /// Sent as the x-api-key header on every request this class builds.
    /// </summary>
    private const string ApiKey = "YOUR_OVRC_API_KEY";

    private readonly IOvrCSettingsService _settings;
    private readonly IOvrCAuthService _authService;
    private readonly HttpClient _httpClient;
    private readonly ILogger<OvrCDeviceService> _logger;
    /// <summary>
    /// Only GetSearchOriginAsync sets this, and only ClearCachedSearchOrigin resets it, so the
    /// first location found stays the search origin for the life of the service.
    /// </summary>
    private string? _cachedSearchOrigin; // Cached location ID for search origin

    public event EventHandler<OvrCDevice>? OnDeviceDiscovered;
    /// <summary>
    /// Raised with a short message for each failed request or rename; OvrCIntegrationManager
    /// re-raises it as its own OnError.
    /// </summary>
    public event EventHandler<string>? OnError;

    public OvrCDeviceService(
        IOvrCSettingsService settings,
        IOvrCAuthService authService,
        HttpClient httpClient,
        ILogger<OvrCDeviceService> logger)
    {
        _settings = settings;
        _authService = authService;
        _httpClient = httpClient;
        // Sets the timeout on the injected client itself, which Program.cs gives to this service
        // alone.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        _logger = logger;
    }

    /// <summary>
    /// Get all locations (emulating v3 behavior by fetching all pages)
    /// </summary>
    public async Task<List<OvrCLocation>> GetLocationsAsync(CancellationToken ct = default)
    {
        var allLocations = new List<OvrCLocation>();
        var offset = 0;
        var hasMore = true;

        // Fetch all pages of locations
        while (hasMore)
        {
            // Pages are requested 50 at a time, and offset counts the items already received.
            var url = $"{_settings.BaseUrl}/v1/locations?offset={offset}&limit={50}";
            var locations = await GetLocationsResponseAsync(url, ct).ConfigureAwait(false);

            // A failed page also comes back as an empty list, so an error ends the loop and keeps
            // any pages already collected.
            if (locations.Count > 0)
            {
                allLocations.AddRange(locations);
                // A full page means more may follow. For example, 120 locations take three
                // requests (50, 50, 20) and stop on the short page; exactly 100 take a third
                // request that returns nothing.
                hasMore = locations.Count >= 50;
                offset += locations.Count;
            }
            else
            {
                hasMore = false;
            }
        }

        _logger.LogInformation("Retrieved {Count} OvrC locations", allLocations.Count);
        return allLocations;
    }

    /// <summary>
    /// Get devices - not supported in v1 API without cached device data
    /// </summary>
    public Task<List<OvrCDevice>> GetDevicesByLocationAsync(string locationId, CancellationToken ct = default)
    {
        // V1 API doesn't support listing all devices by location
        _logger.LogDebug("GetDevicesByLocationAsync not supported in v1 API for location {LocationId}", locationId);
        // No request is made, so callers always get an empty list here.
        return Task.FromResult(new List<OvrCDevice>());
    }

    /// <summary>
    /// Get all devices across all locations
    /// </summary>
    public async Task<List<OvrCDevice>> GetAllDevicesAsync(CancellationToken ct = default)
    {
        var allDevices = new List<OvrCDevice>();
        // Costs one full paged location fetch even though each per-location call below returns an
        // empty list without any request.
        var locations = await GetLocationsAsync(ct).ConfigureAwait(false);

        foreach (var location in locations)
        {
            // Checked between locations so a long location list can be abandoned part way through.
            ct.ThrowIfCancellationRequested();

            var devices = await GetDevicesByLocationAsync(location.Id, ct).ConfigureAwait(false);
            allDevices.AddRange(devices);
        }

        _logger.LogInformation(
            "Retrieved {Count} OvrC devices across {Locations} locations",
            allDevices.Count, locations.Count);

        return allDevices;
    }

    /// <summary>
    /// Get device by ID - not supported in v1 API
    /// </summary>
    public Task<OvrCDevice?> GetDeviceByIdAsync(string deviceId, CancellationToken ct = default)
    {
        // V1 API doesn't support getting devices by ID
        _logger.LogDebug("GetDeviceByIdAsync not directly supported in v1 API for device {DeviceId}", deviceId);
        return Task.FromResult<OvrCDevice?>(null);
    }

    /// <summary>
    /// Clear cached search origin (call when credentials change)
    /// </summary>
    public void ClearCachedSearchOrigin()
    {
        // Computed before clearing so the log line appears only when something was actually
        // dropped.
        var hadCache = !string.IsNullOrEmpty(_cachedSearchOrigin) || !string.IsNullOrEmpty(_settings.CachedLocationId);

        _cachedSearchOrigin = null;
        // Also clears the settings copy, although GetSearchOriginAsync reads only the in-memory
        // field.
        _settings.CachedLocationId = null;

        if (hadCache)
        {
            _logger.LogInformation("OvrC: Cleared cached search origin - will fetch fresh location on next lookup");
        }
    }

    /// <summary>
    /// Find device by MAC address using v3 GET /v3/devices/find endpoint
    /// </summary>
    public async Task<OvrCDevice?> FindDeviceByMacAsync(string macAddress, CancellationToken ct = default)
    {
        // OvrC expects uppercase MAC with colons
        var normalizedMac = NormalizeMacAddressWithColons(macAddress);
        _logger.LogDebug("OvrC FindDeviceByMac: Input='{Input}' -> Normalized='{Normalized}'", macAddress, normalizedMac);

        // The API requires a searchOrigin (location ID)
        var searchOrigin = await GetSearchOriginAsync(ct).ConfigureAwait(false);
        _logger.LogDebug("OvrC FindDeviceByMac: SearchOrigin='{SearchOrigin}'", searchOrigin ?? "(null)");

        // With no location to use as origin, no find request is sent.
        if (string.IsNullOrEmpty(searchOrigin))
        {
            _logger.LogWarning("OvrC API: Cannot search - no locations available");
            return null;
        }

        // EscapeDataString percent-encodes the colons, so AA:BB:CC:DD:EE:FF travels as
        // AA%3ABB%3A... in the query.
        var url = $"{_settings.BaseUrl}/v3/devices/find?macAddress={Uri.EscapeDataString(normalizedMac)}&searchOrigin={Uri.EscapeDataString(searchOrigin)}";
        _logger.LogDebug("OvrC FindDeviceByMac: Full URL='{Url}'", url);

        // Can return a device built from a 409 claim response as well as from a normal success
        // body.
        var device = await GetDeviceResponseAsync(url, ct).ConfigureAwait(false);

        if (device != null)
        {
            _logger.LogDebug("OvrC API: Found device Id='{Id}', Name='{Name}', Model='{Model}', LocationId='{LocationId}' for MAC {Mac}",
                device.Id, device.Name, device.Model, device.LocationId, normalizedMac);
        }
        else
        {
            _logger.LogDebug("OvrC API: No device found for MAC {Mac} with searchOrigin={SearchOrigin}", normalizedMac, searchOrigin);
        }

        return device;
    }

    /// <summary>
    /// Get a valid search origin (location ID) - uses cached value or fetches from first location
    /// </summary>
    private async Task<string?> GetSearchOriginAsync(CancellationToken ct)
    {
        // Use cached value if available
        if (!string.IsNullOrEmpty(_cachedSearchOrigin))
        {
            _logger.LogDebug("OvrC: Using in-memory cached location ID '{Id}'", _cachedSearchOrigin);
            // A hit here avoids refetching every page of locations on each MAC lookup.
            return _cachedSearchOrigin;
        }

        // Fetch locations and use the first one
        _logger.LogDebug("OvrC: Fetching fresh locations for search origin");
        var locations = await GetLocationsAsync(ct).ConfigureAwait(false);
        if (locations.Count > 0)
        {
            // The first location returned by the API is used; no other location is tried if the
            // find comes back empty.
            _cachedSearchOrigin = locations[0].Id;
            _logger.LogInformation("OvrC: Using location '{Name}' ({Id}) as search origin (from {Count} available locations)",
                locations[0].Name, _cachedSearchOrigin, locations.Count);

            // Log all available locations for debugging
            if (locations.Count > 1)
            {
                _logger.LogDebug("OvrC: All available locations: {Locations}",
                    string.Join(", ", locations.Select(l => $"'{l.Name}' ({l.Id})")));
            }
        }
        else
        {
            _logger.LogWarning("OvrC: No locations returned from API");
        }

        // Still null when no locations came back, so the next lookup fetches again instead of
        // caching a miss.
        return _cachedSearchOrigin;
    }

    public Task<OvrCDevice?> FindDeviceByIpAsync(string ipAddress, CancellationToken ct = default)
    {
        // V1 API doesn't support device lookup by IP address
        _logger.LogDebug("FindDeviceByIpAsync not supported in v1 API for IP {IpAddress}", ipAddress);
        return Task.FromResult<OvrCDevice?>(null);
    }

    /// <summary>
    /// Get devices that support outlet control (PDUs)
    /// </summary>
    public async Task<List<OvrCDevice>> GetOutletDevicesAsync(CancellationToken ct = default)
    {
        var devices = await GetAllDevicesAsync(ct).ConfigureAwait(false);
        // Built on GetAllDevicesAsync, so the filter sees only what that method collects.
        return devices.Where(d => d.HasOutletControl).ToList();
    }

    /// <summary>
    /// Rename a device in OvrC
    /// </summary>
    public async Task<bool> RenameDeviceAsync(string deviceId, string newName, CancellationToken ct = default)
    {
        _logger.LogInformation("OvrC: Renaming device {DeviceId} to '{NewName}'", deviceId, newName);

        // OvrC API uses PUT to /v1/devices
        var url = $"{_settings.BaseUrl}/v1/devices";

        try
        {
            // Fetched inside the try, so an exception while getting the token also becomes false
            // plus OnError.
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var renameRequest = new OvrCDeviceRenameRequest
            {
                DeviceId = deviceId,
                Name = newName
            };

            // Uses the source-generated JSON context rather than reflection-based serialization.
            var requestBody = JsonSerializer.Serialize(renameRequest, OvrCJsonContext.Default.OvrCDeviceRenameRequest);
            request.Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");

            _logger.LogDebug("OvrC rename request: PUT {Url} - Body: {Body}", url, requestBody);

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Only the debug log is cut to 500 characters; the warning below logs the full body.
            _logger.LogDebug("OvrC rename device response: {StatusCode} - {Body}",
                (int)response.StatusCode,
                responseBody.Length > 500 ? responseBody[..500] + "..." : responseBody);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Device {DeviceId} renamed to '{NewName}'", deviceId, newName);
                return true;
            }

            _logger.LogWarning("Failed to rename device {DeviceId}: {StatusCode} - {Response}",
                deviceId, response.StatusCode, responseBody);
            // Non-success statuses return false and are not thrown, so callers must check the
            // result.
            OnError?.Invoke(this, $"Failed to rename device: {response.StatusCode}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "OvrC: Failed to rename device {DeviceId}", deviceId);
            OnError?.Invoke(this, $"Failed to rename device: {ex.Message}");
            return false;
        }
    }

    private static string NormalizeMacAddress(string mac)
    {
        return mac.Replace(":", "").Replace("-", "").ToUpperInvariant();
    }

    /// <summary>
    /// Normalize MAC address to format using colons
    /// </summary>
    private static string NormalizeMacAddressWithColons(string mac)
    {
        var clean = mac.Replace(":", "").Replace("-", "").ToUpperInvariant();
        // Only a 12-character result is regrouped; any other length is returned uppercase with its
        // separators stripped and no colons added.
        if (clean.Length == 12)
        {
            // Splits into six two-character pairs, e.g. aa-bb-cc-dd-ee-ff becomes AABBCCDDEEFF and
            // then AA:BB:CC:DD:EE:FF.
            return string.Join(":", Enumerable.Range(0, 6).Select(i => clean.Substring(i * 2, 2)));
        }
        return clean;
    }

    #region HTTP Helpers

    private async Task<List<OvrCLocation>> GetLocationsResponseAsync(string url, CancellationToken ct)
    {
        try
        {
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Log response body (truncated) for debugging
            var debugBody = responseBody.Length > 5000 ? responseBody[..5000] + "..." : responseBody;
            _logger.LogDebug("OvrC API response: {StatusCode} {Url} - {Body}", (int)response.StatusCode, url, debugBody);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("OvrC API error: {StatusCode} {Url} - {Error}",
                    (int)response.StatusCode, url, responseBody);
                // The OnError message carries the whole response body, untruncated.
                OnError?.Invoke(this, $"API Error: {response.StatusCode} - {responseBody}");
                return new List<OvrCLocation>();
            }

            // v1 API returns {"items": [...]} format
            var result = JsonSerializer.Deserialize(responseBody, OvrCJsonContext.Default.OvrCItemsResponseOvrCLocation);

            // A body that deserializes to null, or has no items, yields an empty list, which also
            // stops the paging loop.
            return result?.Items ?? new List<OvrCLocation>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "OvrC locations request failed");
            OnError?.Invoke(this, $"Request failed: {ex.Message}");
            return new List<OvrCLocation>();
        }
    }

    private async Task<OvrCDevice?> GetDeviceResponseAsync(string url, CancellationToken ct)
    {
        try
        {
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Log response body (truncated) for debugging
            var debugBody = responseBody.Length > 5000 ? responseBody[..5000] + "..." : responseBody;
            _logger.LogDebug("OvrC API response: {StatusCode} {Url} - {Body}", (int)response.StatusCode, url, debugBody);

            // Handle 409 Conflict - device already claimed
            // The response contains device info
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return ParseDeviceFromClaimResponse(responseBody);
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("OvrC API error: {StatusCode} {Url} - {Error}",
                    (int)response.StatusCode, url, responseBody);
                OnError?.Invoke(this, $"API Error: {response.StatusCode} - {responseBody}");
                return null;
            }

            var result = JsonSerializer.Deserialize(responseBody, OvrCJsonContext.Default.OvrCApiResponseOvrCDevice);

            // A 2xx reply whose success flag is false returns null without raising OnError, the
            // same result as a device not being found.
            if (result == null || !result.Success)
            {
                _logger.LogDebug("OvrC API returned success=false: {Error}",
                    result?.Error?.Message ?? "no error message");
                return null;
            }

            return result.Data;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "OvrC device request failed");
            OnError?.Invoke(this, $"Request failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Parse device info from 409 Conflict claim response
    /// Response format: {"macAddress":"...","model":"EverConnect","type":"AccessPoint","claim_info":[{...}]}
    /// </summary>
    private OvrCDevice? ParseDeviceFromClaimResponse(string responseBody)
    {
        try
        {
            var claimResponse = JsonSerializer.Deserialize(responseBody, OvrCJsonContext.Default.OvrCDeviceFindResponse);

            // A claim response with no claim_info entries yields no device.
            if (claimResponse?.ClaimInfo == null || claimResponse.ClaimInfo.Count == 0)
            {
                return null;
            }

            // Only the first claim entry is used; any further entries are ignored.
            var claimInfo = claimResponse.ClaimInfo[0];

            // Combines fields from two levels: the ID, name, address and location come from the
            // claim entry, while MAC, model, brand and type come from the top level.
            var device = new OvrCDevice
            {
                Id = claimInfo.DeviceId,
                Name = claimInfo.DeviceName,
                MacAddress = claimResponse.MacAddress,
                IpAddress = claimInfo.LanAddress,
                Model = claimResponse.Model,
                Manufacturer = claimResponse.Brand,
                LocationId = claimInfo.LocationId,
                DeviceType = claimResponse.Type
            };

            _logger.LogDebug("OvrC: Parsed device from claim response: {Name} ({Model}) at {Location}",
                device.Name, device.Model, claimInfo.Location);

            return device;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse OvrC claim response");
            return null;
        }
    }

    #endregion
}
