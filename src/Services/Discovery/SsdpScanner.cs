/*
 * Finds UPnP devices on the local network by multicasting SSDP M-SEARCH requests from an ephemeral
 * UDP port and then listening for replies during a fixed window. DiscoverAsync reduces the replies
 * to a set of device addresses. DiscoverWithDetailsAsync and EnrichDeviceAsync instead collect
 * LOCATION URLs and pass them to FetchDeviceDescriptionAsync, which downloads and parses the
 * device description XML through one shared HttpClient. Each public method opens its own socket
 * and timeout, catches its own failures, and returns an empty result or null instead of throwing.
 * Regex helpers pull the LOCATION header and its IPv4 host out of the raw response text.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Scanner for UPnP/SSDP devices using M-SEARCH.
/// </summary>
public class SsdpScanner : ISsdpScanner, IDisposable
{
    private readonly ILogger<SsdpScanner> _logger;
    /// <summary>
    /// A single client is reused for every description fetch and lives until Dispose; its Timeout
    /// backs up the per-request token built in FetchDeviceDescriptionAsync.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Makes Dispose idempotent, so the HttpClient is released at most once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// SSDP/UPnP multicast address and port.
    /// </summary>
    private static readonly IPAddress SsdpMulticast = IPAddress.Parse("239.255.255.250");
    /// <summary>
    /// Requests go to this multicast port, but devices answer by unicast to the ephemeral port
    /// bound on each method's client.
    /// </summary>
    private const int SsdpPort = 1900;

    /// <summary>
    /// Timeout for SSDP responses (3 seconds).
    /// </summary>
    private const int ResponseTimeoutMs = 3000;

    /// <summary>
    /// Timeout for HTTP requests (5 seconds).
    /// </summary>
    private const int HttpTimeoutMs = 5000;

    /// <summary>
    /// Search targets sent in M-SEARCH requests.
    /// </summary>
    private static readonly string[] SearchTargets =
    [
        "ssdp:all",
        "upnp:rootdevice",
        "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
        "urn:schemas-upnp-org:device:MediaRenderer:1",
        "urn:schemas-upnp-org:device:MediaServer:1",
        "urn:dial-multiscreen-org:service:dial:1"
    ];

    /// <summary>
    /// Initializes a new instance of the <see cref="SsdpScanner"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public SsdpScanner(ILogger<SsdpScanner> logger)
    {
        _logger = logger;
        // The client-wide Timeout still caps a request at 5 s when the caller's token never fires.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMilliseconds(HttpTimeoutMs)
        };
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // The set removes duplicates, so a device that answers several of the six search targets,
        // or repeats its reply, is counted once.
        var discoveredIps = new HashSet<IPAddress>();

        try
        {
            using var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Port 0 picks an ephemeral port, and replies come back to it, so the same client must
            // both send and receive.
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var endpoint = new IPEndPoint(SsdpMulticast, SsdpPort);

            // Send M-SEARCH requests for different device types
            foreach (var searchTarget in SearchTargets)
            {
                var request = BuildMSearchRequest(searchTarget);
                var data = Encoding.UTF8.GetBytes(request);
                // Every request is sent before listening starts; replies that arrive meanwhile
                // wait in the socket buffer and are read by the loop below.
                await client.SendAsync(data, data.Length, endpoint).ConfigureAwait(false);
            }

            _logger.LogDebug("Sent {Count} SSDP M-SEARCH requests", SearchTargets.Length);

            // Collect responses
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 3 s window starts only after all sends. It matches the MX: 3 in each request,
            // and the linked source also ends it early if the caller cancels.
            timeoutCts.CancelAfter(ResponseTimeoutMs);

            while (!timeoutCts.Token.IsCancellationRequested)
            {
                try
                {
                    // Passing the token matters because the while check alone cannot interrupt a
                    // pending receive; cancellation surfaces here as OperationCanceledException.
                    var result = await client.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                    var response = Encoding.UTF8.GetString(result.Buffer);
                    var sourceIp = result.RemoteEndPoint.Address;

                    // Extract IP from LOCATION header if present
                    var locationIp = ExtractLocationIp(response);
                    var deviceIp = locationIp ?? sourceIp;

                    // Loopback and unspecified addresses are dropped, for example a LOCATION that
                    // points at 127.0.0.1.
                    if (deviceIp != null && !IPAddress.IsLoopback(deviceIp) && !deviceIp.Equals(IPAddress.Any))
                    {
                        if (discoveredIps.Add(deviceIp))
                        {
                            _logger.LogDebug("SSDP discovered: {IP}", deviceIp);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Both timeout and caller cancellation end collection normally, and the
                    // addresses gathered so far are returned.
                    break;
                }
                catch (SocketException)
                {
                    // Continue receiving
                }
            }

            _logger.LogInformation("SSDP scan complete: {Count} devices found", discoveredIps.Count);
        }
        catch (Exception ex)
        {
            // Any other failure, such as in socket setup or sending, is logged, and whatever was
            // collected is still returned.
            _logger.LogWarning(ex, "SSDP scan failed");
        }

        return discoveredIps;
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<SsdpDeviceInfo>> DiscoverWithDetailsAsync(CancellationToken cancellationToken = default)
    {
        var devices = new List<SsdpDeviceInfo>();
        // Compared case-insensitively, so a LOCATION repeated across replies to different search
        // targets is fetched only once.
        var locationUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var endpoint = new IPEndPoint(SsdpMulticast, SsdpPort);

            // Send M-SEARCH requests
            foreach (var searchTarget in SearchTargets)
            {
                var request = BuildMSearchRequest(searchTarget);
                var data = Encoding.UTF8.GetBytes(request);
                await client.SendAsync(data, data.Length, endpoint).ConfigureAwait(false);
            }

            _logger.LogDebug("Sent {Count} SSDP M-SEARCH requests for detailed discovery", SearchTargets.Length);

            // Collect responses with LOCATION URLs
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ResponseTimeoutMs);

            while (!timeoutCts.Token.IsCancellationRequested)
            {
                try
                {
                    var result = await client.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                    var response = Encoding.UTF8.GetString(result.Buffer);

                    var location = ExtractLocationUrl(response);
                    if (!string.IsNullOrEmpty(location))
                    {
                        // Replies without an http or https LOCATION header are ignored.
                        locationUrls.Add(location);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException)
                {
                    // Continue receiving
                }
            }

            _logger.LogDebug("Found {Count} SSDP LOCATION URLs to fetch", locationUrls.Count);

            // Fetch device descriptions in parallel
            var tasks = locationUrls.Select(url => FetchDeviceDescriptionAsync(url, cancellationToken));
            // FetchDeviceDescriptionAsync catches all its exceptions and returns null, so one bad
            // device cannot fault WhenAll; those nulls are skipped below.
            var results = await Task.WhenAll(tasks).ConfigureAwait(false);

            foreach (var deviceInfo in results)
            {
                if (deviceInfo != null)
                {
                    devices.Add(deviceInfo);
                }
            }

            _logger.LogInformation("SSDP detailed scan complete: {Count} devices with details", devices.Count);
        }
        catch (Exception ex)
        {
            // Failures before or during the fetch phase are logged, and the devices collected so
            // far, possibly none, are returned.
            _logger.LogWarning(ex, "SSDP detailed scan failed");
        }

        return devices;
    }

    /// <inheritdoc/>
    public async Task<SsdpDeviceInfo?> EnrichDeviceAsync(IPAddress ip, CancellationToken cancellationToken = default)
    {
        // SSDP doesn't support unicast queries as effectively as multicast,
        // so a multicast search is sent and responses are filtered by IP.
        try
        {
            using var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var endpoint = new IPEndPoint(SsdpMulticast, SsdpPort);

            // Try a general search
            var request = BuildMSearchRequest("upnp:rootdevice");
            var data = Encoding.UTF8.GetBytes(request);
            await client.SendAsync(data, data.Length, endpoint).ConfigureAwait(false);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ResponseTimeoutMs);

            while (!timeoutCts.Token.IsCancellationRequested)
            {
                try
                {
                    var result = await client.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                    var response = Encoding.UTF8.GetString(result.Buffer);
                    var locationUrl = ExtractLocationUrl(response);

                    // Compares dotted text. ip.ToString() of an IPv4 address has the same form the
                    // regex captures, so IPv6 targets and hostname LOCATIONs never match.
                    if (!string.IsNullOrEmpty(locationUrl) && ExtractIpFromUrl(locationUrl) == ip.ToString())
                    {
                        // Returns at the first matching reply. Leaving the using scopes closes the
                        // socket and timeout source, and the fetch keeps its own 5 s limit.
                        return await FetchDeviceDescriptionAsync(locationUrl, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException)
                {
                    // Continue receiving
                }
            }

            _logger.LogDebug("No SSDP response from {IP}", ip);
            // Reached when no reply named this address within the window or the caller cancelled.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to enrich device {IP} via SSDP", ip);
            return null;
        }
    }

    /// <summary>
    /// Fetches and parses a UPnP device description XML.
    /// </summary>
    private async Task<SsdpDeviceInfo?> FetchDeviceDescriptionAsync(string locationUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Per-fetch 5 s limit linked to the caller's token. Either source, or HttpClient's own
            // Timeout through TaskCanceledException, lands in the OperationCanceledException
            // catch.
            cts.CancelAfter(TimeSpan.FromMilliseconds(HttpTimeoutMs));

            var doc = await _httpClient.GetStringAsync(locationUrl, cts.Token).ConfigureAwait(false);

            // With DTDs prohibited, a description containing a DOCTYPE throws XmlException while
            // loading, which the last catch turns into null.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit
            };
            using var stringReader = new StringReader(doc);
            using var xmlReader = System.Xml.XmlReader.Create(stringReader, settings);
            var xDoc = XDocument.Load(xmlReader);

            // UPnP descriptions use a default namespace
            var ns = xDoc.Root?.GetDefaultNamespace() ?? XNamespace.None;
            // Elements are matched in the root's default namespace. The first descendant in
            // document order is the top-level device, ahead of any devices nested inside it.
            var device = xDoc.Descendants(ns + "device").FirstOrDefault();

            if (device == null)
            {
                _logger.LogDebug("No device element found in description from {Url}", locationUrl);
                return null;
            }

            // The IP is taken from the URL, not the XML, so a LOCATION with a hostname or IPv6
            // host yields null.
            var ip = ExtractIpFromUrl(locationUrl);
            if (string.IsNullOrEmpty(ip))
            {
                _logger.LogDebug("Could not extract IP from LOCATION URL: {Url}", locationUrl);
                return null;
            }

            // Child elements that are missing leave their fields null instead of failing the whole
            // record.
            return new SsdpDeviceInfo(
                ip,
                FriendlyName: device.Element(ns + "friendlyName")?.Value,
                Manufacturer: device.Element(ns + "manufacturer")?.Value,
                ModelName: device.Element(ns + "modelName")?.Value,
                ModelNumber: device.Element(ns + "modelNumber")?.Value,
                SerialNumber: device.Element(ns + "serialNumber")?.Value,
                LocationUrl: locationUrl
            );
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("HTTP request timed out for {Url}", locationUrl);
            return null;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "HTTP request failed for {Url}", locationUrl);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to fetch/parse device description from {Url}", locationUrl);
            return null;
        }
    }

    private static string? ExtractIpFromUrl(string url)
    {
        var match = Regex.Match(url, @"https?://(\d+\.\d+\.\d+\.\d+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static string? ExtractLocationUrl(string response)
    {
        // The header name matches in any case; the value runs to the end of the line, and Trim
        // removes trailing spaces.
        var match = Regex.Match(response, @"LOCATION:\s*(https?://[^\r\n]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static string BuildMSearchRequest(string searchTarget)
    {
        // Each line ends in CRLF and a blank line ends the message. MX: 3 allows devices to delay
        // their reply by up to 3 s, which ResponseTimeoutMs covers.
        return $"M-SEARCH * HTTP/1.1\r\n" +
               $"HOST: 239.255.255.250:1900\r\n" +
               $"MAN: \"ssdp:discover\"\r\n" +
               $"MX: 3\r\n" +
               $"ST: {searchTarget}\r\n" +
               $"\r\n";
    }

    /// <summary>
    /// Unlike ExtractIpFromUrl, this parses the match; if IPAddress.TryParse rejects it, null is
    /// returned and DiscoverAsync falls back to the packet source.
    /// </summary>
    private static IPAddress? ExtractLocationIp(string response)
    {
        // Look for LOCATION header which contains the device URL
        var match = Regex.Match(response, @"LOCATION:\s*https?://(\d+\.\d+\.\d+\.\d+)", RegexOptions.IgnoreCase);
        if (match.Success && IPAddress.TryParse(match.Groups[1].Value, out var ip))
        {
            return ip;
        }
        return null;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Later calls do nothing, so disposing twice is harmless.
        if (_disposed) return;

        if (disposing)
        {
            _httpClient.Dispose();
        }

        _disposed = true;
    }
}
