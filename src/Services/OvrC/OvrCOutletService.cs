/*
 * Controls and reads the outlets of a WattBox power device through the OvrC web API,
 * authenticating each request with a bearer token from the auth service plus a fixed API key
 * header. Reads combine two endpoints, outlet configuration and live status, matched by outlet
 * position. On, off and reset commands go through one shared request helper, and outlet
 * state-change events are raised when those commands succeed. Configuration writes PUT the whole
 * outlet list at once, so the single-outlet setters first read the current list and send it back
 * with one entry changed. Failures are logged, reported through the error event, and turned into
 * false or an empty list, except cancellation, which always propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.OvrC;

/// <summary>
/// OvrC WattBox outlet control implementation. Handles individual outlet power control on/off/cycle.
/// </summary>
public class OvrCOutletService : IOvrCOutletService
{
    /// <summary>
    /// Sent as the x-api-key header on every request, next to the bearer token.
    /// </summary>
    private const string ApiKey = "OVRC_API_KEY_PLACEHOLDER";
    private readonly IOvrCSettingsService _settings;
    private readonly IOvrCAuthService _authService;
    private readonly System.Net.Http.HttpClient _httpClient;
    private readonly ILogger<OvrCOutletService> _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Raised after a command succeeds, carrying the state the command implies (On, Off or Cycling)
    /// rather than a state read back from the device.
    /// </summary>
    public event EventHandler<(string DeviceId, int OutletNumber, OvrCOutletState State)>? OnOutletStateChanged;
    /// <summary>
    /// Raised with a readable message on failed requests; callers still get false, null or an empty
    /// list as the return value.
    /// </summary>
    public event EventHandler<string>? OnError;

    public OvrCOutletService(
        IOvrCSettingsService settings,
        IOvrCAuthService authService,
        System.Net.Http.HttpClient httpClient,
        ILogger<OvrCOutletService> logger)
    {
        _settings = settings;
        _authService = authService;
        _httpClient = httpClient;
        // The timeout is set on the injected client, which Program.cs gives to this service alone.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        _logger = logger;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };
    }

    /// <summary>
    /// Get all outlets for a WattBox device.
    /// Fetches both config (names, methods) and status (real-time on/off, power) in parallel.
    /// </summary>
    public async Task<List<OvrCOutlet>> GetOutletsAsync(string deviceId, CancellationToken ct = default)
    {
        // A token is fetched once here and shared by both concurrent requests below.
        _logger.LogDebug("OvrC: Getting outlets for device {DeviceId}", deviceId);

        try
        {
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            // Both requests start before either is awaited, so they run at the same time.
            var configTask = FetchOutletConfigAsync(deviceId, token, ct);
            var statusTask = FetchOutletStatusAsync(deviceId, token, ct);

            // If the config fetch throws, WhenAll rethrows it into the catch below; the status
            // fetch catches its own errors and yields null instead, so missing live data never
            // fails the whole read.
            await Task.WhenAll(configTask, statusTask).ConfigureAwait(false);

            // Both tasks have already completed, so these awaits only unwrap their results.
            var config = await configTask.ConfigureAwait(false);
            var status = await statusTask.ConfigureAwait(false);

            // A config error status, unparsable body or device with no outlets all end here, and
            // the caller cannot tell them apart from the returned empty list.
            if (config?.Outlets == null || config.Outlets.Count == 0)
            {
                _logger.LogDebug("OvrC: No outlets in response for device {DeviceId}", deviceId);
                return new List<OvrCOutlet>();
            }

            _logger.LogDebug("Raw config outlets: {Outlets}",
                string.Join(", ", config.Outlets.Select(o => $"#{o.Number}:{o.Name}")));

            // Outlets are numbered by their position in the config list, not by the number the API
            // sends, so the first entry is always outlet 1; the status arrays are indexed by that
            // same position.
            var outlets = config.Outlets.Select((wb, index) =>
            {
                // Unknown or missing method text maps to Enabled, and a power-on delay of zero or
                // less becomes 1.
                var outlet = new OvrCOutlet
                {
                    OutletNumber = index + 1,
                    Name = wb.Name,
                    Method = wb.OutletMethod?.ToUpperInvariant() switch
                    {
                        "DISABLED" => OvrCOutletMethod.Disabled,
                        "RESET_ONLY" => OvrCOutletMethod.ResetOnly,
                        _ => OvrCOutletMethod.Enabled
                    },
                    PowerOnDelay = wb.PowerOnDelay > 0 ? wb.PowerOnDelay : 1
                };

                // With live status, each outlet's on/off value comes from the status array at the
                // same index, so the two lists must be in the same order.
                if (status != null && index >= 0)
                {
                    if (index < status.OutletStatus.Count)
                    {
                        outlet.State = status.OutletStatus[index] ? OvrCOutletState.On : OvrCOutletState.Off;
                    }
                    else
                    {
                        // When the status array is shorter than the config list, this outlet falls
                        // back to the state text in the config entry.
                        outlet.State = wb.State?.ToUpperInvariant() switch
                        {
                            "ON" => OvrCOutletState.On,
                            "OFF" => OvrCOutletState.Off,
                            _ => OvrCOutletState.Unknown
                        };
                    }

                    if (index < status.OutletPower.Count)
                        outlet.PowerWatts = status.OutletPower[index];
                    if (index < status.OutletCurrent.Count)
                        outlet.CurrentAmps = status.OutletCurrent[index] / 10.0;
                    // The status carries one voltage value, which is copied onto every outlet.
                    outlet.Voltage = status.VoltageValue;
                }
                else
                {
                    // Without status data, state comes from the config text and current from the
                    // config amperage, used as-is with no division.
                    outlet.State = wb.State?.ToUpperInvariant() switch
                    {
                        "ON" => OvrCOutletState.On,
                        "OFF" => OvrCOutletState.Off,
                        _ => OvrCOutletState.Unknown
                    };
                    outlet.CurrentAmps = wb.Amperage;
                }

                return outlet;
            }).ToList();

            _logger.LogInformation("OvrC: Retrieved {Count} outlets for device {DeviceId}", outlets.Count, deviceId);
            return outlets;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "OvrC: Failed to get outlets for device {DeviceId}", deviceId);
            OnError?.Invoke(this, $"Failed to get outlets: {ex.Message}");
            return new List<OvrCOutlet>();
        }
    }

    /// <summary>
    /// Fetches outlet config (names, methods, power-on delay).
    /// Returns null if the API returns an error status.
    /// </summary>
    private async Task<OvrCWattBoxOutletConfig?> FetchOutletConfigAsync(string deviceId, string token, CancellationToken ct)
    {
        // The device id is URL-escaped so characters such as & or spaces cannot break the query
        // string.
        var url = $"{_settings.BaseUrl}/v1/wattbox/alloutletsconfig?deviceId={Uri.EscapeDataString(deviceId)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("x-api-key", ApiKey);

        // Network errors and timeouts here are not caught, so they propagate to whichever caller
        // started this fetch.
        var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is logged only up to its first 500 characters, with "..." appended when longer.
        _logger.LogDebug("OvrC outlet config response: {StatusCode} - {Body}",
            (int)response.StatusCode, responseBody.Length > 500 ? responseBody[..500] + "..." : responseBody);

        // An error status gives null, which callers treat the same as a device with no outlets.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("OvrC outlet config API error: {StatusCode}", response.StatusCode);
            return null;
        }

        // Deserialization uses the source-generated OvrCJsonContext metadata for the config type.
        return JsonSerializer.Deserialize(responseBody, OvrCJsonContext.Default.OvrCWattBoxOutletConfig);
    }

    /// <summary>
    /// Fetches real-time outlet status (on/off, power, current).
    /// Returns null if the request fails (non-fatal).
    /// </summary>
    private async Task<OvrCWattBoxStatus?> FetchOutletStatusAsync(string deviceId, string token, CancellationToken ct)
    {
        // Unlike the config fetch, every non-cancellation failure here is swallowed so that outlet
        // listing can proceed with config data alone.
        try
        {
            var url = $"{_settings.BaseUrl}/v1/wattbox/status?deviceId={Uri.EscapeDataString(deviceId)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("OvrC outlet status response: {StatusCode} - {Body}",
                (int)response.StatusCode, responseBody.Length > 500 ? responseBody[..500] + "..." : responseBody);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("OvrC outlet status API error: {StatusCode}", response.StatusCode);
                return null;
            }

            return JsonSerializer.Deserialize(responseBody, OvrCJsonContext.Default.OvrCWattBoxStatus);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OvrC: Failed to fetch outlet status for {DeviceId}, continuing without real-time data", deviceId);
            return null;
        }
    }

    /// <summary>
    /// Get a specific outlet on a device.
    /// </summary>
    public async Task<OvrCOutlet?> GetOutletAsync(string deviceId, int outletNumber, CancellationToken ct = default)
    {
        // Reads the full outlet list for one entry, so a failure also raises the error event and
        // the result is then null.
        var outlets = await GetOutletsAsync(deviceId, ct).ConfigureAwait(false);
        // Returns null when outletNumber lies outside 1 to the outlet count, since numbers are
        // assigned by position.
        return outlets.FirstOrDefault(o => o.OutletNumber == outletNumber);
    }

    /// <summary>
    /// Turn on an outlet. Uses POST /v1/wattbox/outlet/on with JSON body.
    /// </summary>
    public async Task<bool> TurnOnAsync(string deviceId, int outletNumber, CancellationToken ct = default)
    {
        // The device id and outlet number go in the JSON body rather than the URL.
        var json = JsonSerializer.Serialize(new OvrCWattBoxOutletRequest { DeviceId = deviceId, Outlet = outletNumber }, OvrCJsonContext.Default.OvrCWattBoxOutletRequest);
        var response = await SendAuthenticatedRequestAsync<object>(HttpMethod.Post,
            $"{_settings.BaseUrl}/v1/wattbox/outlet/on", json, ct).ConfigureAwait(false);

        // The raw error body is searched for this phrase; when the outlet already has the
        // requested state the API answers with an error, and that case counts as success here,
        // though the helper has already raised the error event for it.
        var alreadyInState = response.Error?.Message?.Contains("not in an appropriate state") ?? false;
        if (response.Success || alreadyInState)
        {
            _logger.LogInformation("Outlet {DeviceId}/{OutletNumber} turned ON{Already}",
                deviceId, outletNumber, alreadyInState ? " (was already on)" : "");
            // Listeners receive On even when the outlet was already on.
            OnOutletStateChanged?.Invoke(this, (deviceId, outletNumber, OvrCOutletState.On));
            return true;
        }

        _logger.LogWarning("Failed to turn on outlet {DeviceId}/{OutletNumber}: {Error}",
            deviceId, outletNumber, response.Error?.Message);
        return false;
    }

    /// <summary>
    /// Turn off an outlet. Uses POST /v1/wattbox/outlet/off with JSON body.
    /// </summary>
    public async Task<bool> TurnOffAsync(string deviceId, int outletNumber, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(new OvrCWattBoxOutletRequest { DeviceId = deviceId, Outlet = outletNumber }, OvrCJsonContext.Default.OvrCWattBoxOutletRequest);
        var response = await SendAuthenticatedRequestAsync<object>(HttpMethod.Post,
            $"{_settings.BaseUrl}/v1/wattbox/outlet/off", json, ct).ConfigureAwait(false);

        // Same tolerance as TurnOnAsync: an error body containing this phrase is treated as the
        // outlet already being off.
        var alreadyInState = response.Error?.Message?.Contains("not in an appropriate state") ?? false;
        if (response.Success || alreadyInState)
        {
            _logger.LogInformation("Outlet {DeviceId}/{OutletNumber} turned OFF{Already}",
                deviceId, outletNumber, alreadyInState ? " (was already off)" : "");
            OnOutletStateChanged?.Invoke(this, (deviceId, outletNumber, OvrCOutletState.Off));
            return true;
        }

        _logger.LogWarning("Failed to turn off outlet {DeviceId}/{OutletNumber}: {Error}",
            deviceId, outletNumber, response.Error?.Message);
        return false;
    }

    /// <summary>
    /// Cycle (reboot) an outlet. Uses POST /v1/wattbox/outlet/reset with JSON body.
    /// </summary>
    public async Task<bool> CycleAsync(string deviceId, int outletNumber, int delaySeconds = 5, CancellationToken ct = default)
    {
        // The request body holds only the device id and outlet number.
        var json = JsonSerializer.Serialize(new OvrCWattBoxOutletRequest { DeviceId = deviceId, Outlet = outletNumber }, OvrCJsonContext.Default.OvrCWattBoxOutletRequest);
        var response = await SendAuthenticatedRequestAsync<object>(HttpMethod.Post,
            $"{_settings.BaseUrl}/v1/wattbox/outlet/reset", json, ct).ConfigureAwait(false);

        // Reset has no already-in-state tolerance: any non-success response returns false.
        if (response.Success)
        {
            _logger.LogInformation("Outlet {DeviceId}/{OutletNumber} cycling (reset)", deviceId, outletNumber);
            // Cycling is reported as soon as the API accepts the reset; no later On event is
            // raised here.
            OnOutletStateChanged?.Invoke(this, (deviceId, outletNumber, OvrCOutletState.Cycling));
        }
        else
        {
            _logger.LogWarning("Failed to cycle outlet {DeviceId}/{OutletNumber}: {Error}",
                deviceId, outletNumber, response.Error?.Message);
        }

        return response.Success;
    }

    /// <summary>
    /// Set the name of an outlet. Uses PUT /v1/wattbox/alloutletsconfig with current name modified.
    /// Fetches the current config first so the existing settings of all outlets are preserved.
    /// </summary>
    public async Task<bool> SetOutletNameAsync(string deviceId, int outletNumber, string name, CancellationToken ct = default)
    {
        _logger.LogInformation("OvrC: Setting outlet name for {DeviceId}/{OutletNumber} to '{Name}'",
            deviceId, outletNumber, name);

        // The PUT sends the device id in the body, so this URL has no query string.
        var url = $"{_settings.BaseUrl}/v1/wattbox/alloutletsconfig";

        try
        {
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            // The PUT replaces the configuration of every outlet, so the current list must be read
            // first and sent back in full.
            var config = await FetchOutletConfigAsync(deviceId, token, ct).ConfigureAwait(false);

            // An empty or failed read aborts before any write, so the device configuration is
            // never replaced by a partial list.
            if (config?.Outlets == null || config.Outlets.Count == 0)
            {
                _logger.LogWarning("OvrC: Cannot set outlet name - failed to fetch current config for {DeviceId}", deviceId);
                OnError?.Invoke(this, "Failed to fetch current outlet configuration");
                return false;
            }

            // Only the outlet whose position plus one equals outletNumber gets the new name; if no
            // position matches, the unchanged list is sent and true can still be returned.
            var outlets = config.Outlets.Select((wb, index) => new OvrCWattBoxOutletConfigItem
            {
                Number = index + 1,
                Name = (index + 1 == outletNumber) ? name : wb.Name,
                OutletMethod = wb.OutletMethod ?? "ENABLED",
                PowerOnDelay = wb.PowerOnDelay
            }).ToList();

            _logger.LogDebug("OvrC: Sending {Count} outlets in config update, changing outlet {OutletNumber} to '{Name}'",
                outlets.Count, outletNumber, name);

            // Requests here are built directly instead of through SendAuthenticatedRequestAsync,
            // so the token fetched above is reused for both the read and the write.
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            var body = new OvrCWattBoxOutletConfigRequest { DeviceId = deviceId, Outlets = outlets };
            var bodyJson = JsonSerializer.Serialize(body, OvrCJsonContext.Default.OvrCWattBoxOutletConfigRequest);
            // The body is sent as UTF-8 JSON with an explicit content type.
            request.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("OvrC set outlet name response: {StatusCode} - {Body}",
                (int)response.StatusCode, responseBody.Length > 500 ? responseBody[..500] + "..." : responseBody);

            // Success depends only on the HTTP status; the response body is logged but not parsed.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Outlet {DeviceId}/{OutletNumber} name set to '{Name}'", deviceId, outletNumber, name);
                return true;
            }

            _logger.LogWarning("Failed to set outlet name {DeviceId}/{OutletNumber}: {StatusCode} - {Response}",
                deviceId, outletNumber, response.StatusCode, responseBody);
            OnError?.Invoke(this, $"Failed to set outlet name: {response.StatusCode}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "OvrC: Failed to set outlet name for {DeviceId}/{OutletNumber}", deviceId, outletNumber);
            OnError?.Invoke(this, $"Failed to set outlet name: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Set the full configuration of an outlet (name, method, power-on delay).
    /// Fetches current config then sends PUT with modifications.
    /// </summary>
    public async Task<bool> SetOutletConfigAsync(string deviceId, int outletNumber, string name, OvrCOutletMethod method, int powerOnDelay, CancellationToken ct = default)
    {
        string methodString;

        _logger.LogInformation("OvrC: Setting outlet config for {DeviceId}/{OutletNumber}: Name='{Name}', Method={Method}, Delay={Delay}",
            deviceId, outletNumber, name, method, powerOnDelay);

        var url = $"{_settings.BaseUrl}/v1/wattbox/alloutletsconfig";

        try
        {
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            // Same read-modify-write as SetOutletNameAsync: the full list is fetched so all
            // outlets other than the target keep their settings.
            var config = await FetchOutletConfigAsync(deviceId, token, ct).ConfigureAwait(false);

            if (config?.Outlets == null || config.Outlets.Count == 0)
            {
                _logger.LogWarning("OvrC: Cannot set outlet config - failed to fetch current config for {DeviceId}", deviceId);
                OnError?.Invoke(this, "Failed to fetch current outlet configuration");
                return false;
            }

            // This mapping reverses the one in GetOutletsAsync, so any method other than Disabled
            // or ResetOnly is written as ENABLED.
            methodString = method switch
            {
                OvrCOutletMethod.Disabled => "DISABLED",
                OvrCOutletMethod.ResetOnly => "RESET_ONLY",
                _ => "ENABLED"
            };

            // The requested delay is forced into 1 to 600, so 0 becomes 1 and 900 becomes 600;
            // only the target outlet receives this value.
            var clampedDelay = Math.Clamp(powerOnDelay, 1, 600);

            // Outlets are renumbered by position, matching how GetOutletsAsync assigns numbers.
            var outlets = config.Outlets.Select((wb, index) => {
                var isTarget = (index + 1 == outletNumber);
                return new OvrCWattBoxOutletConfigItem
                {
                    Number = index + 1,
                    Name = isTarget ? name : wb.Name,
                    OutletMethod = isTarget ? methodString : (wb.OutletMethod ?? "ENABLED"),
                    PowerOnDelay = isTarget ? clampedDelay : wb.PowerOnDelay
                };
            }).ToList();

            _logger.LogDebug("OvrC: Sending {Count} outlets in config update for outlet {OutletNumber}",
                outlets.Count, outletNumber);

            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            var body = new OvrCWattBoxOutletConfigRequest { DeviceId = deviceId, Outlets = outlets };
            var bodyJson = JsonSerializer.Serialize(body, OvrCJsonContext.Default.OvrCWattBoxOutletConfigRequest);
            request.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("OvrC set outlet config response: {StatusCode} - {Body}",
                (int)response.StatusCode, responseBody.Length > 500 ? responseBody[..500] + "..." : responseBody);

            if (response.IsSuccessStatusCode)
            {
                // The logged delay is the clamped value actually sent, not the one requested.
                _logger.LogInformation("Outlet {DeviceId}/{OutletNumber} config updated: Name='{Name}', Method={Method}, Delay={Delay}",
                    deviceId, outletNumber, name, method, clampedDelay);
                return true;
            }

            _logger.LogWarning("Failed to set outlet config {DeviceId}/{OutletNumber}: {StatusCode} - {Response}",
                deviceId, outletNumber, response.StatusCode, responseBody);
            OnError?.Invoke(this, $"Failed to set outlet config: {response.StatusCode}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "OvrC: Failed to set outlet config for {DeviceId}/{OutletNumber}", deviceId, outletNumber);
            OnError?.Invoke(this, $"Failed to set outlet config: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Bulk set configuration for all outlets in a single PUT request.
    /// </summary>
    public async Task<bool> SetAllOutletsConfigAsync(string deviceId,
        List<(int OutletNumber, string Name, OvrCOutletMethod Method, int PowerOnDelay)> outlets,
        CancellationToken ct = default)
    {
        _logger.LogInformation("OvrC: Setting bulk outlet config for {DeviceId}, {Count} outlets", deviceId, outlets.Count);

        var url = $"{_settings.BaseUrl}/v1/wattbox/alloutletsconfig";

        try
        {
            // No current config is read: the caller's list is sent as the whole configuration.
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            // Each entry keeps the caller's outlet number and name; outlets absent from the list
            // are not filled in from the device, and an empty list sends an empty outlets array.
            var outletDtos = outlets.Select(o =>
            {
                var methodString = o.Method switch
                {
                    OvrCOutletMethod.Disabled => "DISABLED",
                    OvrCOutletMethod.ResetOnly => "RESET_ONLY",
                    _ => "ENABLED"
                };

                return new OvrCWattBoxOutletConfigItem
                {
                    Number = o.OutletNumber,
                    Name = o.Name,
                    OutletMethod = methodString,
                    PowerOnDelay = Math.Clamp(o.PowerOnDelay, 1, 600)
                };
            }).ToList();

            _logger.LogDebug("OvrC: Sending {Count} outlets in bulk config update", outletDtos.Count);

            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            var body = new OvrCWattBoxOutletConfigRequest { DeviceId = deviceId, Outlets = outletDtos };
            var bodyJson = JsonSerializer.Serialize(body, OvrCJsonContext.Default.OvrCWattBoxOutletConfigRequest);
            request.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("OvrC bulk outlet config response: {StatusCode} - {Body}",
                (int)response.StatusCode, responseBody.Length > 500 ? responseBody[..500] + "..." : responseBody);

            // True means the API accepted the PUT; the saved values are not read back.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Bulk outlet config saved for device {DeviceId}", deviceId);
                return true;
            }

            _logger.LogWarning("Failed to set bulk outlet config for {DeviceId}: {StatusCode} - {Response}",
                deviceId, response.StatusCode, responseBody);
            OnError?.Invoke(this, $"Failed to save outlet config: {response.StatusCode}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "OvrC: Failed to set bulk outlet config for {DeviceId}", deviceId);
            OnError?.Invoke(this, $"Failed to save outlet config: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends an authenticated request with bearer token, API key, and JSON body.
    /// </summary>
    private async Task<OvrCApiResponse<T>> SendAuthenticatedRequestAsync<T>(
        HttpMethod method,
        string url,
        string? jsonBody,
        CancellationToken ct)
    {
        try
        {
            // A token is fetched on each call, so each command authenticates on its own.
            var token = await _authService.GetValidTokenAsync(ct).ConfigureAwait(false);

            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // A null body sends the request with no content; the outlet commands always pass JSON.
            if (jsonBody != null)
            {
                request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            }

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("OvrC outlet API response: {StatusCode} {Url} - {Body}",
                (int)response.StatusCode, url, responseBody.Length > 500 ? responseBody[..500] + "..." : responseBody);

            // Any non-2xx status becomes a failed response whose message is the raw body, which
            // TurnOnAsync and TurnOffAsync search for their already-in-state phrase.
            if (!response.IsSuccessStatusCode)
            {
                var error = $"API Error: {response.StatusCode} - {responseBody}";
                _logger.LogWarning("OvrC API error: {Error}", error);
                // The error event fires here before the caller decides whether the failure is
                // acceptable.
                OnError?.Invoke(this, error);

                return new OvrCApiResponse<T>
                {
                    Success = false,
                    Error = new OvrCError
                    {
                        Code = response.StatusCode.ToString(),
                        Message = responseBody
                    }
                };
            }

            // On success the body is only logged; the returned response carries nothing but the
            // Success flag.
            return new OvrCApiResponse<T> { Success = true };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network and other non-cancellation exceptions are turned into a failed response with
            // code EXCEPTION, so command methods return false instead of throwing.
            var error = $"Request failed: {ex.Message}";
            _logger.LogError(ex, "OvrC outlet control request failed");
            OnError?.Invoke(this, error);

            return new OvrCApiResponse<T>
            {
                Success = false,
                Error = new OvrCError { Code = "EXCEPTION", Message = ex.Message }
            };
        }
    }
}
