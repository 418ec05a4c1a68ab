/*
 * Identifies a TP-Link Kasa device from its vendor string or a "_kasa" service, and queries its
 * system info over TCP port 9999. EnrichAsync connects within a three-second timeout linked to the
 * caller's token. It encrypts a fixed get_sysinfo JSON request with Crypt, sends it behind a
 * 4-byte big-endian length, reads a reply framed the same way, decrypts it and maps its fields.
 * Any failure along that path is logged at debug level and returns null. GetUrls yields nothing.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string or the Kasa mDNS service. Enrichment asks for the system info over the
/// Kasa local protocol: JSON on TCP 9999, length-prefixed and XOR-chained from the key 171.
/// </summary>
public class TpLinkKasaVendorProfile : IVendorProfile
{
    /// <summary>
    /// One deadline covers the connect, the write and both reads together, not each step
    /// separately.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
    private readonly ILogger<TpLinkKasaVendorProfile> _logger;

    public TpLinkKasaVendorProfile(ILogger<TpLinkKasaVendorProfile> logger)
    {
        _logger = logger;
    }

    public string VendorName => "TP-Link Kasa";
    public int Priority => 25;

    /// <summary>
    /// Any vendor string containing "tp-link" matches, not only strings that name Kasa products.
    /// </summary>
    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        (!string.IsNullOrEmpty(vendor) && vendor.Contains("tp-link", StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrEmpty(services) && services.Contains("_kasa", StringComparison.OrdinalIgnoreCase));

    public async Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(RequestTimeout);
            // The client is disposed when the method exits, which also closes the stream taken
            // from it.
            using var client = new TcpClient();
            await client.ConnectAsync(ipAddress, 9999, cts.Token).ConfigureAwait(false);
            var stream = client.GetStream();

            // The request is 29 ASCII bytes. Crypt keeps the length unchanged, so the payload is
            // also 29 bytes.
            var request = Crypt(Encoding.UTF8.GetBytes("{\"system\":{\"get_sysinfo\":{}}}"), encrypt: true);
            // The frame is the payload length as a big-endian Int32 followed by the payload. For
            // 29 bytes that is the header 00 00 00 1D plus the payload, 33 bytes in all.
            var frame = new byte[4 + request.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, request.Length);
            request.CopyTo(frame, 4);
            await stream.WriteAsync(frame, cts.Token).ConfigureAwait(false);

            var header = new byte[4];
            // ReadExactlyAsync throws if the connection closes before all four header bytes
            // arrive, and the catch turns that into null.
            await stream.ReadExactlyAsync(header, cts.Token).ConfigureAwait(false);
            // The reply buffer is sized from the big-endian length the device sends back.
            var reply = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
            await stream.ReadExactlyAsync(reply, cts.Token).ConfigureAwait(false);

            // The reply is decrypted with the same chained XOR before it is parsed as UTF-8 JSON.
            using var doc = JsonDocument.Parse(Crypt(reply, encrypt: false));
            // GetProperty throws when either key is missing, which makes the whole enrichment
            // return null.
            var info = doc.RootElement.GetProperty("system").GetProperty("get_sysinfo");
            string? Field(string name) => info.TryGetProperty(name, out var value) ? value.GetString() : null;
            // The fallback to "mic_type" and then to an empty string means the Contains check
            // below never sees null.
            var type = Field("type") ?? Field("mic_type") ?? "";

            // A type containing "BULB" in any letter case is labeled a bulb. Every other type,
            // including an empty one, is labeled a plug.
            return new VendorDeviceInfo(
                null,
                Field("model"),
                type.Contains("BULB", StringComparison.OrdinalIgnoreCase) ? "Smart Bulb" : "Smart Plug",
                Field("sw_ver"),
                Field("deviceId"),
                Field("alias"),
                null);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Kasa system info query failed for {IP}", ipAddress);
            return null;
        }
    }

    /// <summary>
    /// Each byte is XORed with the previous cipher byte, starting from 171.
    /// </summary>
    private static byte[] Crypt(byte[] input, bool encrypt)
    {
        // An empty input gives an empty output.
        var output = new byte[input.Length];
        byte key = 171;
        for (var i = 0; i < input.Length; i++)
        {
            // For example, encrypting '{' (123) gives 123 XOR 171 = 208, and 208 becomes the next
            // key.
            output[i] = (byte)(input[i] ^ key);
            // In both directions the next key is the cipher byte: the output when encrypting, the
            // input when decrypting. Decrypting 208 therefore gives 208 XOR 171 = 123 and also
            // chains on 208.
            key = encrypt ? output[i] : input[i];
        }

        return output;
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        // Kasa devices are set up from the phone app and have no web interface
        yield break;
    }
}
