/*
 * Recognises Tesla Wall Connectors among discovered devices by MAC prefix and fills in their
 * details from the charger's local HTTP JSON API. EnrichDeviceAsync runs the whole path: it calls
 * IsTeslaDevice, then GetDeviceInfoAsync, which fetches four endpoints at once through the Fetch
 * helpers and merges them into one TeslaWallConnectorInfo. The version endpoint is required and
 * the other three are optional. The merged info is then written back on the UI thread, filling
 * only empty Device fields. It is also stored as JSON under its own key in the device's
 * RawDiscoveryData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery
{
    /// <summary>
    /// Tesla Wall Connector device info gathered from the local HTTP API.
    /// </summary>
    public class TeslaWallConnectorInfo
    {
        /// <summary>
        /// Every property is nullable, so a value the charger did not supply stays null instead of
        /// becoming zero or false; for vitals fields, null means the vitals endpoint gave no usable
        /// answer.
        /// </summary>
        public string? SerialNumber { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? PartNumber { get; set; }
        public string? DeviceName { get; set; }
        public string? WifiSsid { get; set; }
        public int? WifiSignalStrength { get; set; }
        public string? WifiMac { get; set; }
        public bool? VehicleConnected { get; set; }
        public double? GridVoltage { get; set; }
        public double? GridFrequency { get; set; }
        public long? UptimeSeconds { get; set; }
        public long? LifetimeEnergyWh { get; set; }
        public int? ChargeStarts { get; set; }
        public int? ContactorCycles { get; set; }
    }

    #region JSON Response Models

    /// <summary>
    /// Body of /api/1/version; it is the only response whose absence makes GetDeviceInfoAsync
    /// return null, and GitBranch is read but not copied into TeslaWallConnectorInfo.
    /// </summary>
    internal class TeslaVersionResponse
    {
        [JsonPropertyName("firmware_version")]
        public string? FirmwareVersion { get; set; }

        [JsonPropertyName("part_number")]
        public string? PartNumber { get; set; }

        [JsonPropertyName("serial_number")]
        public string? SerialNumber { get; set; }

        [JsonPropertyName("git_branch")]
        public string? GitBranch { get; set; }
    }

    /// <summary>
    /// Body of /api/1/wifi_status; WifiSsid arrives Base64-encoded and is decoded in
    /// GetDeviceInfoAsync, and only the SSID, signal strength and MAC are copied out.
    /// </summary>
    internal class TeslaWifiStatusResponse
    {
        [JsonPropertyName("wifi_ssid")]
        public string? WifiSsid { get; set; }

        [JsonPropertyName("wifi_signal_strength")]
        public int? WifiSignalStrength { get; set; }

        [JsonPropertyName("wifi_rssi")]
        public int? WifiRssi { get; set; }

        [JsonPropertyName("wifi_snr")]
        public int? WifiSnr { get; set; }

        [JsonPropertyName("wifi_connected")]
        public bool WifiConnected { get; set; }

        [JsonPropertyName("wifi_infra_ip")]
        public string? WifiInfraIp { get; set; }

        [JsonPropertyName("wifi_mac")]
        public string? WifiMac { get; set; }

        [JsonPropertyName("internet")]
        public bool Internet { get; set; }
    }

    /// <summary>
    /// Body of /api/1/vitals; its members are non-nullable value types, so a key absent from the
    /// JSON reads as 0 or false, and only VehicleConnected, GridV, GridHz and UptimeS are used.
    /// </summary>
    internal class TeslaVitalsResponse
    {
        [JsonPropertyName("contactor_closed")]
        public bool ContactorClosed { get; set; }

        [JsonPropertyName("vehicle_connected")]
        public bool VehicleConnected { get; set; }

        [JsonPropertyName("session_s")]
        public long SessionS { get; set; }

        [JsonPropertyName("grid_v")]
        public double GridV { get; set; }

        [JsonPropertyName("grid_hz")]
        public double GridHz { get; set; }

        [JsonPropertyName("vehicle_current_a")]
        public double VehicleCurrentA { get; set; }

        [JsonPropertyName("uptime_s")]
        public long UptimeS { get; set; }

        [JsonPropertyName("session_energy_wh")]
        public double SessionEnergyWh { get; set; }

        [JsonPropertyName("evse_state")]
        public int EvseState { get; set; }

        [JsonPropertyName("current_alerts")]
        public List<string>? CurrentAlerts { get; set; }
    }

    /// <summary>
    /// Body of /api/1/lifetime; ChargingTimeS and UptimeS are not copied unless vitals is missing,
    /// in which case UptimeS serves as the uptime.
    /// </summary>
    internal class TeslaLifetimeResponse
    {
        [JsonPropertyName("contactor_cycles")]
        public int ContactorCycles { get; set; }

        [JsonPropertyName("charge_starts")]
        public int ChargeStarts { get; set; }

        [JsonPropertyName("energy_wh")]
        public long EnergyWh { get; set; }

        [JsonPropertyName("uptime_s")]
        public long UptimeS { get; set; }

        [JsonPropertyName("charging_time_s")]
        public long ChargingTimeS { get; set; }
    }

    #endregion

    /// <summary>
    /// Enriches a discovered Tesla Wall Connector device by querying its
    /// local HTTP API endpoints (/api/1/version, /api/1/wifi_status, etc.).
    /// </summary>
    public class TeslaWallConnectorEnricher : ITeslaWallConnectorEnricher
    {
        /// <summary>
        /// Known Tesla MAC address prefixes (OUI).
        /// </summary>
        private static readonly string[] TeslaMacPrefixes = new[]
        {
            "98:ED:5C",
            "4C:FC:AA",
            "54:F8:F0",
            "E8:27:25",
        };

        /// <summary>
        /// Serves both as HttpClient.Timeout and as each helper's own cancel-after, and because the
        /// four requests run concurrently a silent host costs about three seconds in total, not
        /// twelve.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// One client per enricher instance, shared by all four concurrent requests for every
        /// device this instance enriches.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<TeslaWallConnectorEnricher> _logger;

        public TeslaWallConnectorEnricher(ILogger<TeslaWallConnectorEnricher> logger)
        {
            _httpClient = new HttpClient { Timeout = RequestTimeout };
            _logger = logger;
        }

        /// <summary>
        /// Check if a device is likely a Tesla device based on MAC address OUI prefix.
        /// </summary>
        public bool IsTeslaDevice(Device device)
        {
            // A device with no MAC is never treated as Tesla, so no HTTP request is made for it.
            if (string.IsNullOrEmpty(device.MacAddress))
            {
                _logger.LogDebug("IsTeslaDevice: {IP} has no MAC address", device.IpAddress);
                return false;
            }

            var mac = device.MacAddress.ToUpperInvariant();
            // Prefix match ignoring case, e.g. "98:ed:5c:01:02:03" matches "98:ED:5C"; the listed
            // prefixes use colons, so only MACs in that separator style can match.
            var isTesla = TeslaMacPrefixes.Any(prefix =>
                mac.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            if (isTesla)
            {
                // Only positive matches are logged at Information; a MAC that does not match logs
                // nothing.
                _logger.LogInformation("IsTeslaDevice: {IP} with MAC {MAC} IS a Tesla device", device.IpAddress, mac);
            }

            return isTesla;
        }

        /// <summary>
        /// Query a Tesla Wall Connector at the given IP address for device info
        /// using the local HTTP API endpoints.
        /// </summary>
        public async Task<TeslaWallConnectorInfo?> GetDeviceInfoAsync(
            string ipAddress,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The address is inserted as given over plain HTTP on the default port, and each
                // endpoint path is appended to it.
                var baseUrl = $"http://{ipAddress}";

                // Fetch all endpoints in parallel
                var versionTask = FetchVersionAsync($"{baseUrl}/api/1/version", cancellationToken);
                // All four tasks are started before anything is awaited, so the requests run
                // concurrently.
                var wifiTask = FetchWifiStatusAsync($"{baseUrl}/api/1/wifi_status", cancellationToken);
                var vitalsTask = FetchVitalsAsync($"{baseUrl}/api/1/vitals", cancellationToken);
                var lifetimeTask = FetchLifetimeAsync($"{baseUrl}/api/1/lifetime", cancellationToken);

                // Each helper catches its own exceptions, including cancellation, and returns
                // null, so this wait normally completes and a caller cancellation surfaces as a
                // null version below.
                await Task.WhenAll(versionTask, wifiTask, vitalsTask, lifetimeTask).ConfigureAwait(false);

                // The tasks are already complete here, so these awaits only unwrap their results.
                var version = await versionTask.ConfigureAwait(false);
                var wifi = await wifiTask.ConfigureAwait(false);
                var vitals = await vitalsTask.ConfigureAwait(false);
                var lifetime = await lifetimeTask.ConfigureAwait(false);

                // Without version data the charger is treated as absent, and whatever wifi, vitals
                // or lifetime returned is discarded.
                if (version == null)
                {
                    _logger.LogDebug("Tesla Wall Connector at {IP} did not respond to version query", ipAddress);
                    return null;
                }

                // Decode WiFi SSID from Base64
                string? decodedSsid = null;
                // Example: "SG9tZQ==" decodes to "Home"; text that is not valid Base64 throws
                // FormatException and is kept raw by the catch below.
                if (!string.IsNullOrEmpty(wifi?.WifiSsid))
                {
                    try
                    {
                        decodedSsid = Encoding.UTF8.GetString(Convert.FromBase64String(wifi!.WifiSsid!));
                    }
                    catch
                    {
                        decodedSsid = wifi?.WifiSsid; // Use raw value if decode fails
                    }
                }

                // Build a friendly device name from the last 6 chars of serial
                string? friendlyName = null;
                if (!string.IsNullOrEmpty(version.SerialNumber))
                {
                    // Example: serial "AB12345678" (10 chars) gives "345678" and the name "Tesla
                    // Wall Connector (345678)"; a serial of six chars or fewer is used whole.
                    var shortSerial = version.SerialNumber.Length > 6
                        ? version.SerialNumber[^6..]
                        : version.SerialNumber;
                    friendlyName = $"Tesla Wall Connector ({shortSerial})";
                }

                // Null-conditional reads leave a field null when its endpoint failed;
                // vitals?.UptimeS is non-null whenever vitals answered, even with 0, so lifetime
                // uptime is only the fallback when vitals is null.
                var info = new TeslaWallConnectorInfo
                {
                    SerialNumber = version.SerialNumber,
                    FirmwareVersion = version.FirmwareVersion,
                    PartNumber = version.PartNumber,
                    DeviceName = friendlyName,
                    WifiSsid = decodedSsid,
                    WifiSignalStrength = wifi?.WifiSignalStrength,
                    WifiMac = wifi?.WifiMac,
                    VehicleConnected = vitals?.VehicleConnected,
                    GridVoltage = vitals?.GridV,
                    GridFrequency = vitals?.GridHz,
                    UptimeSeconds = vitals?.UptimeS ?? lifetime?.UptimeS,
                    LifetimeEnergyWh = lifetime?.EnergyWh,
                    ChargeStarts = lifetime?.ChargeStarts,
                    ContactorCycles = lifetime?.ContactorCycles,
                };

                _logger.LogInformation(
                    "Tesla Wall Connector at {IP}: Serial={Serial}, FW={FW}, Part={Part}",
                    ipAddress, info.SerialNumber, info.FirmwareVersion, info.PartNumber);

                return info;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Failed to get Tesla Wall Connector info from {IP}", ipAddress);
                return null;
            }
        }

        /// <summary>
        /// Enrich a device with Tesla-specific information.
        /// Called for devices identified as Tesla by MAC OUI.
        /// Queries the Tesla local API and populates DeviceName, Model, SerialNumber,
        /// FirmwareVersion, and stores enriched data in RawDiscoveryData.
        /// </summary>
        public async Task EnrichDeviceAsync(Device device, CancellationToken cancellationToken = default)
        {
            // Non-Tesla devices return at once without any network traffic.
            if (!IsTeslaDevice(device))
            {
                return;
            }

            _logger.LogInformation("Tesla enricher starting for {IP}", device.IpAddress);

            // A null result leaves the device entirely unchanged.
            var info = await GetDeviceInfoAsync(device.IpAddress, cancellationToken).ConfigureAwait(false);
            if (info == null)
            {
                _logger.LogWarning("Tesla enricher: GetDeviceInfoAsync returned null for {IP}", device.IpAddress);
                return;
            }

            _logger.LogInformation(
                "Tesla enricher got info for {IP}: Serial={Serial}, FW={FW}",
                device.IpAddress, info.SerialNumber, info.FirmwareVersion);

            // Marshal UI updates to the UI thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Set device name from Tesla API (only if not already set by richer discovery)
                if (string.IsNullOrEmpty(device.DeviceName) && !string.IsNullOrEmpty(info.DeviceName))
                {
                    // Each field below is filled only while empty, so values set earlier by other
                    // discovery win, and a repeated run does not overwrite anything it set before.
                    device.DeviceName = info.DeviceName;
                }

                // Set model from part number
                if (string.IsNullOrEmpty(device.Model) && !string.IsNullOrEmpty(info.PartNumber))
                {
                    // Example: part number "P123" yields the model "Wall Connector (P123)".
                    device.Model = $"Wall Connector ({info.PartNumber})";
                }

                // Set serial number
                if (string.IsNullOrEmpty(device.SerialNumber) && !string.IsNullOrEmpty(info.SerialNumber))
                {
                    device.SerialNumber = info.SerialNumber;
                }

                // Set firmware version
                if (string.IsNullOrEmpty(device.FirmwareVersion) && !string.IsNullOrEmpty(info.FirmwareVersion))
                {
                    device.FirmwareVersion = info.FirmwareVersion;
                }

                // Set vendor
                if (string.IsNullOrEmpty(device.Vendor) || device.Vendor == "Unknown")
                {
                    // Unlike the other fields, Vendor is also replaced when it holds the
                    // placeholder "Unknown".
                    device.Vendor = "Tesla, Inc.";
                }

                // Set device type if not already specific
                if (string.IsNullOrEmpty(device.DeviceType))
                {
                    // Any non-empty DeviceType is kept as it is; only an empty one becomes "EV
                    // Charger".
                    device.DeviceType = "EV Charger";
                }

                // Add Tesla enrichment data to RawDiscoveryData
                AddTeslaToRawData(device, info);
            });
        }

        // ----- Private HTTP helper methods -----

        private async Task<TeslaVersionResponse?> FetchVersionAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                // The linked source cancels on either the caller's token or the three-second
                // limit, and covers reading the body as well as the request; it is disposed when
                // the helper returns.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(RequestTimeout);

                var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                // A non-2xx status returns null without reading the body.
                if (!response.IsSuccessStatusCode) return null;

                // Deserialises through the TeslaJsonContext metadata; malformed JSON throws and
                // lands in the catch below.
                return await response.Content.ReadFromJsonAsync(TeslaJsonContext.Default.TeslaVersionResponse, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Version failures are logged at Debug because they decide whether the device
                // counts as a charger; the other three helpers swallow errors silently.
                _logger.LogDebug(ex, "Failed to fetch Tesla version from {Url}", url);
                return null;
            }
        }

        /// <summary>
        /// Same linked-timeout pattern as FetchVersionAsync, but any failure, including
        /// cancellation, simply yields null.
        /// </summary>
        private async Task<TeslaWifiStatusResponse?> FetchWifiStatusAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(RequestTimeout);

                var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;

                return await response.Content.ReadFromJsonAsync(TeslaJsonContext.Default.TeslaWifiStatusResponse, cts.Token).ConfigureAwait(false);
            }
            catch
            {
                return null; // Silently ignore — wifi status may not be available
            }
        }

        /// <summary>
        /// Same pattern for vitals; a null result leaves VehicleConnected, GridVoltage and
        /// GridFrequency null and lets uptime fall back to lifetime data.
        /// </summary>
        private async Task<TeslaVitalsResponse?> FetchVitalsAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(RequestTimeout);

                var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;

                return await response.Content.ReadFromJsonAsync(TeslaJsonContext.Default.TeslaVitalsResponse, cts.Token).ConfigureAwait(false);
            }
            catch
            {
                return null; // Silently ignore — vitals may not be available
            }
        }

        /// <summary>
        /// Same pattern for lifetime statistics, which supply energy, charge starts and contactor
        /// cycles.
        /// </summary>
        private async Task<TeslaLifetimeResponse?> FetchLifetimeAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(RequestTimeout);

                var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;

                return await response.Content.ReadFromJsonAsync(TeslaJsonContext.Default.TeslaLifetimeResponse, cts.Token).ConfigureAwait(false);
            }
            catch
            {
                return null; // Silently ignore — lifetime stats may not be available
            }
        }

        /// <summary>
        /// Called inside the UI-thread callback, so this read-modify-write of RawDiscoveryData
        /// happens on the UI thread.
        /// </summary>
        private static void AddTeslaToRawData(Device device, TeslaWallConnectorInfo info)
        {
            try
            {
                // The whole info object, including its null properties as the serializer settings
                // treat them, becomes one JSON element.
                var teslaElement = JsonSerializer.SerializeToElement(info, TeslaJsonContext.Default.TeslaWallConnectorInfo);

                Dictionary<string, JsonElement> existingData;
                // Existing raw data must be a JSON object of string keys; a JSON null literal
                // gives an empty dictionary, while a non-object value throws and the catch leaves
                // RawDiscoveryData unchanged.
                if (!string.IsNullOrEmpty(device.RawDiscoveryData))
                {
                    // Parse existing raw data
                    existingData = JsonSerializer.Deserialize(device.RawDiscoveryData, PerceptronJsonContext.Default.DictionaryStringJsonElement)
                                   ?? new Dictionary<string, JsonElement>();
                }
                else
                {
                    existingData = new Dictionary<string, JsonElement>();
                }

                // Any earlier Tesla entry is replaced and all other keys are kept, e.g.
                // {"mdns":{}} becomes {"mdns":{},"tesla_wall_connector":{...}}.
                existingData["tesla_wall_connector"] = teslaElement;

                // The merged dictionary is written back as a single JSON string, replacing the
                // previous text.
                device.RawDiscoveryData = JsonSerializer.Serialize(existingData, PerceptronJsonContext.Default.DictionaryStringJsonElement);
            }
            catch
            {
                // Non-critical — skip if serialization fails
            }
        }
    }
}
