/*
 * Finds devices on the local network by sending one SDDP SEARCH datagram to a multicast group and
 * collecting the UDP replies that arrive within a fixed window. Each public method opens its own
 * socket on an ephemeral port. It builds the request with BuildSearchRequest, which writes the
 * reply address into the Host header, then listens until 3000 ms pass or the caller cancels.
 * DiscoverAsync returns distinct addresses, DiscoverWithDetailsAsync returns one parsed record per
 * address, and EnrichDeviceAsync returns the first record whose address equals the one asked for.
 * Failures are logged and turned into an empty result or null instead of being thrown.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
///     SDDP (Simple Device Discovery Protocol) scanner.
///     Discovers devices that implement SDDP.
///     Protocol: UDP multicast to 239.255.255.250:1902
/// </summary>
public class SddpScanner : ISddpScanner
{
    private const int SddpPort = 1902;
    /// <summary>
    /// The listening window starts after the request is sent and always lasts this long, unless the
    /// caller cancels first, however many replies arrive.
    /// </summary>
    private const int ResponseTimeoutMs = 3000;
    private static readonly IPAddress SddpMulticast = IPAddress.Parse("239.255.255.250");
    private readonly ILogger<SddpScanner> _logger;

    public SddpScanner(ILogger<SddpScanner> logger)
    {
        _logger = logger;
    }

    /// <summary>
    ///     Perform SDDP discovery to find devices.
    /// </summary>
    public async Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var discoveredIps = new HashSet<IPAddress>();

        try
        {
            using var client = new UdpClient();
            // ReuseAddress allows this socket to coexist with other local sockets. Binding to port
            // 0 lets the OS pick a free port, which BuildSearchRequest then advertises in the Host
            // header.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var localEndpoint = (IPEndPoint)client.Client.LocalEndPoint!;
            var multicastEndpoint = new IPEndPoint(SddpMulticast, SddpPort);

            // Build SDDP SEARCH request
            var searchRequest = BuildSearchRequest(localEndpoint);
            var requestBytes = Encoding.UTF8.GetBytes(searchRequest);

            await client.SendAsync(requestBytes, requestBytes.Length, multicastEndpoint).ConfigureAwait(false);
            _logger.LogDebug("Sent SDDP SEARCH request from {LocalEndpoint}", localEndpoint);

            // The linked source fires on caller cancellation or after the timeout, whichever comes
            // first. Either one makes ReceiveAsync throw OperationCanceledException, which ends
            // the loop.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ResponseTimeoutMs);

            // Collect responses
            while (!timeoutCts.Token.IsCancellationRequested)
                try
                {
                    var response = await client.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                    var responseText = Encoding.UTF8.GetString(response.Buffer);
                    // The address comes from the reply's From header when it parses as an IP, and
                    // otherwise from the datagram's source address.
                    var senderIp = ExtractFromIp(responseText) ?? response.RemoteEndPoint.Address;

                    if (senderIp != null && !IPAddress.IsLoopback(senderIp) && !senderIp.Equals(IPAddress.Any))
                        if (discoveredIps.Add(senderIp))
                            _logger.LogDebug("SDDP discovered: {IP}", senderIp);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is the normal way out of the receive loop, so it ends
                    // collection without an error.
                    break;
                }
                catch (SocketException)
                {
                    // Ignore socket errors
                }

            _logger.LogInformation("SDDP scan complete: {Count} devices found", discoveredIps.Count);
        }
        catch (Exception ex)
        {
            // A failure while creating, binding or sending ends the scan with a warning. The
            // addresses gathered so far, possibly none, are still returned.
            _logger.LogWarning(ex, "SDDP scan failed");
        }

        return discoveredIps;
    }

    /// <summary>
    ///     Discover devices with full SDDP response details.
    /// </summary>
    public async Task<IEnumerable<SddpDeviceInfo>> DiscoverWithDetailsAsync(
        CancellationToken cancellationToken = default)
    {
        // Keyed by the address string. The first parsed reply for an address wins, and later
        // replies from the same address are ignored.
        var devices = new Dictionary<string, SddpDeviceInfo>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var localEndpoint = (IPEndPoint)client.Client.LocalEndPoint!;
            var multicastEndpoint = new IPEndPoint(SddpMulticast, SddpPort);

            var searchRequest = BuildSearchRequest(localEndpoint);
            var requestBytes = Encoding.UTF8.GetBytes(searchRequest);

            await client.SendAsync(requestBytes, requestBytes.Length, multicastEndpoint).ConfigureAwait(false);
            _logger.LogDebug("Sent SDDP SEARCH request for detailed discovery from {LocalEndpoint}", localEndpoint);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ResponseTimeoutMs);

            while (!timeoutCts.Token.IsCancellationRequested)
                try
                {
                    var response = await client.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                    var responseText = Encoding.UTF8.GetString(response.Buffer);
                    // ParseSddpResponse returns null for anything that is not an SDDP OK reply, so
                    // other traffic on the socket is skipped.
                    var deviceInfo = ParseSddpResponse(responseText, response.RemoteEndPoint.Address);

                    if (deviceInfo != null && !devices.ContainsKey(deviceInfo.IpAddress))
                    {
                        devices[deviceInfo.IpAddress] = deviceInfo;
                        _logger.LogDebug("SDDP found device: {IP} - {Name} ({Manufacturer} {Model})",
                            deviceInfo.IpAddress, deviceInfo.DeviceName, deviceInfo.Manufacturer, deviceInfo.Model);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException)
                {
                }

            _logger.LogInformation("SDDP detailed scan complete: {Count} devices with details", devices.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SDDP detailed scan failed");
        }

        return devices.Values;
    }

    /// <summary>
    ///     Enrich device information by querying SDDP for a specific IP.
    /// </summary>
    public async Task<SddpDeviceInfo?> EnrichDeviceAsync(IPAddress ip, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var localEndpoint = (IPEndPoint)client.Client.LocalEndPoint!;
            var multicastEndpoint = new IPEndPoint(SddpMulticast, SddpPort);

            var searchRequest = BuildSearchRequest(localEndpoint);
            var requestBytes = Encoding.UTF8.GetBytes(searchRequest);

            await client.SendAsync(requestBytes, requestBytes.Length, multicastEndpoint).ConfigureAwait(false);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ResponseTimeoutMs);

            while (!timeoutCts.Token.IsCancellationRequested)
                try
                {
                    var response = await client.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                    var responseText = Encoding.UTF8.GetString(response.Buffer);
                    var deviceInfo = ParseSddpResponse(responseText, response.RemoteEndPoint.Address);

                    // The From value is parsed back into an address to compare with the target. A
                    // value that is not an IP is skipped. The method returns at the first match
                    // without waiting for the rest of the window, and the using blocks close the
                    // socket.
                    if (deviceInfo != null && IPAddress.TryParse(deviceInfo.IpAddress, out var deviceIp) &&
                        deviceIp.Equals(ip))
                        return deviceInfo;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException)
                {
                }

            // Reached when the window closes with no matching reply. Null is returned below.
            _logger.LogDebug("No SDDP response from {IP}", ip);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to enrich device {IP} via SDDP", ip);
        }

        return null;
    }

    /// <summary>
    ///     Build SDDP SEARCH request message.
    /// </summary>
    private static string BuildSearchRequest(IPEndPoint localEndpoint)
    {
        var address = localEndpoint.Address.Equals(IPAddress.Any)
            ? GetOutboundAddress(new IPEndPoint(SddpMulticast, SddpPort))
            : localEndpoint.Address;
        return "SEARCH * SDDP/1.0\r\n" +
               $"Host: \"{address}:{localEndpoint.Port}\"\r\n" +
               "\r\n";
    }

    /// <summary>
    /// Connecting a UDP socket sends nothing. It only makes the OS choose a route, which fixes the
    /// local address that is then read back. Only IPv4 is probed.
    /// </summary>
    private static IPAddress GetOutboundAddress(IPEndPoint remote)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(remote);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }

    /// <summary>
    ///     Parse SDDP OK response to extract device information.
    /// </summary>
    private SddpDeviceInfo? ParseSddpResponse(string response, IPAddress senderIp)
    {
        try
        {
            // Only replies whose status line is "SDDP/1.0 200 OK", in any letter case, are
            // accepted. Any other message returns null.
            if (!response.StartsWith("SDDP/1.0 200 OK", StringComparison.OrdinalIgnoreCase))
                return null;

            var from = ExtractHeaderValue(response, "From");
            string ipAddress;
            if (!string.IsNullOrEmpty(from))
            {
                // Remove port if present
                var colonIndex = from.IndexOf(':');
                ipAddress = colonIndex > 0 ? from.Substring(0, colonIndex) : from;
            }
            else
            {
                ipAddress = senderIp.ToString();
            }
            var host = ExtractHeaderValue(response, "Host");
            var manufacturer = ExtractHeaderValue(response, "Manufacturer");
            var model = ExtractHeaderValue(response, "Model");
            var deviceType = ExtractHeaderValue(response, "Type");
            var driver = ExtractHeaderValue(response, "Driver");

            // Any header that is missing becomes a null field. The address is a string taken from
            // From or the sender, not a validated IP.
            return new SddpDeviceInfo(ipAddress, host, manufacturer, model, deviceType, driver);
        }
        catch (Exception ex)
        {
            // A parse error is logged at debug level and gives null, so one bad datagram does not
            // stop the receive loop.
            _logger.LogDebug(ex, "Failed to parse SDDP response");
            return null;
        }
    }

    /// <summary>
    ///     Extract header value from SDDP response.
    ///     Uses multiline mode to only match headers at start of lines, not inside quoted values.
    /// </summary>
    private static string? ExtractHeaderValue(string response, string headerName)
    {
        // Match headers at the start of a line (^) to avoid matching text inside
        // quoted values like "... added to the SDDP announcement: Network List"
        var pattern = $@"^{Regex.Escape(headerName)}:\s*""?([^""\r\n]+)""?\s*$";
        // The pattern matches "Name: value" or "Name: "value"" with the quotes optional. The
        // capture stops at a quote or a line break, so Model: "X1" yields X1. Regex.Match returns
        // the first matching line, so a repeated header gives its first value.
        var match = Regex.Match(response, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Returns null when From is absent or empty, or when the part before any port does not parse
    /// as an IP. The caller then falls back to the datagram's sender.
    /// </summary>
    private static IPAddress? ExtractFromIp(string response)
    {
        var from = ExtractHeaderValue(response, "From");
        if (string.IsNullOrEmpty(from)) return null;

        // Remove port if present (e.g., "192.168.1.100:1902" -> "192.168.1.100")
        var colonIndex = from.IndexOf(':');
        var ipString = colonIndex > 0 ? from.Substring(0, colonIndex) : from;

        if (!IPAddress.TryParse(ipString, out var ip)) return null;
        return ip;
    }
}
