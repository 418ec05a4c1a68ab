using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Managed mDNS client: one-shot queries to 224.0.0.251:5353 from an ephemeral port, answered by unicast
/// (RFC 6762 §5.1), so it runs beside any mDNS daemon on the machine. Service types come from the DNS-SD
/// service enumeration; PTR, SRV, TXT and A records name each device.
/// </summary>
public class MdnsScanner : IMdnsScanner
{
    private readonly ILogger<MdnsScanner> _logger;
    private static readonly IPEndPoint MdnsEndpoint = new(IPAddress.Parse("224.0.0.251"), 5353);
    private const string ServiceEnumeration = "_services._dns-sd._udp.local";
    private const int ResponseTimeoutMs = 1500;
    private const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33;

    public MdnsScanner(ILogger<MdnsScanner> logger)
    {
        _logger = logger;
    }

    public async Task<IEnumerable<IPAddress>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var devices = await DiscoverWithNamesAsync(cancellationToken).ConfigureAwait(false);
        return devices.Select(d => IPAddress.Parse(d.IpAddress));
    }

    public async Task<IEnumerable<MdnsDeviceInfo>> DiscoverWithNamesAsync(CancellationToken cancellationToken = default)
    {
        var devices = new Dictionary<string, MdnsDeviceInfo>();
        try
        {
            var records = new Records();
            await QueryAsync([(ServiceEnumeration, TypePtr)], records, cancellationToken).ConfigureAwait(false);
            var types = records.Targets(ServiceEnumeration).ToList();
            if (types.Count > 0)
                await QueryAsync(types.Select(t => (t, TypePtr)).ToList(), records, cancellationToken).ConfigureAwait(false);

            foreach (var type in types)
            {
                foreach (var instance in records.Targets(type))
                {
                    if (!records.Srv.TryGetValue(instance, out var srv) || !records.A.TryGetValue(srv.Host, out var ip))
                        continue;

                    var name = instance.EndsWith("." + type, StringComparison.OrdinalIgnoreCase)
                        ? instance[..^(type.Length + 1)]
                        : instance;
                    var serviceType = type[..^".local".Length];
                    var properties = new Dictionary<string, string>(
                        records.Txt.GetValueOrDefault(instance) ?? [], StringComparer.OrdinalIgnoreCase);
                    properties.TryAdd("_service_name", name);
                    // AirPlay speakers are named "ID@Room".
                    var at = name.IndexOf('@');
                    if (serviceType == "_raop._tcp" && at > 0)
                        properties.TryAdd("_raop_room", name[(at + 1)..]);

                    var device = new MdnsDeviceInfo(ip, properties.GetValueOrDefault("_raop_room") ?? name, serviceType, srv.Port, properties);
                    devices[ip] = devices.TryGetValue(ip, out var existing) ? Merge(existing, device) : device;
                }
            }
            _logger.LogInformation("mDNS discovery complete: {Count} devices found", devices.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "mDNS discovery failed");
        }
        return devices.Values;
    }

    public async Task<MdnsDeviceInfo?> EnrichDeviceAsync(IPAddress ip, CancellationToken cancellationToken = default)
    {
        var devices = await DiscoverWithNamesAsync(cancellationToken).ConfigureAwait(false);
        return devices.FirstOrDefault(d => d.IpAddress == ip.ToString());
    }

    public async Task<string?> MdnsReverseLookupAsync(IPAddress ip, CancellationToken cancellationToken = default)
    {
        try
        {
            var reverseName = string.Join('.', ip.GetAddressBytes().Reverse()) + ".in-addr.arpa";
            var records = new Records();
            await QueryAsync([(reverseName, TypePtr)], records, cancellationToken).ConfigureAwait(false);
            return records.Targets(reverseName).FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "mDNS reverse lookup failed for {IP}", ip);
            return null;
        }
    }

    /// <summary>
    /// Services of one address: types joined with ", ", the first port and name, TXT keys of the first
    /// service winning (the room of an AirPlay speaker names the device).
    /// </summary>
    private static MdnsDeviceInfo Merge(MdnsDeviceInfo existing, MdnsDeviceInfo added)
    {
        var properties = new Dictionary<string, string>(existing.Properties, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in added.Properties)
            properties.TryAdd(key, value);
        return new MdnsDeviceInfo(
            existing.IpAddress,
            properties.GetValueOrDefault("_raop_room") ?? existing.DeviceName,
            string.Join(", ", existing.ServiceType.Split(", ").Append(added.ServiceType).Distinct()),
            existing.Port > 0 ? existing.Port : added.Port,
            properties);
    }

    /// <summary>
    /// Sends the questions in one query and collects the records of every answer until the window closes.
    /// </summary>
    private async Task QueryAsync(IReadOnlyCollection<(string Name, ushort Type)> questions, Records records, CancellationToken ct)
    {
        using var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var query = new List<byte> { 0, 0, 0, 0, (byte)(questions.Count >> 8), (byte)questions.Count, 0, 0, 0, 0, 0, 0 };
        foreach (var (name, type) in questions)
        {
            foreach (var label in name.Split('.'))
            {
                var bytes = Encoding.UTF8.GetBytes(label);
                query.Add((byte)bytes.Length);
                query.AddRange(bytes);
            }
            query.AddRange([0, 0, (byte)type, 0, 1]);
        }
        await client.SendAsync(query.ToArray(), query.Count, MdnsEndpoint).ConfigureAwait(false);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(ResponseTimeoutMs);
        while (true)
        {
            UdpReceiveResult result;
            try
            {
                result = await client.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                records.Read(result.Buffer);
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
            {
                _logger.LogDebug("Malformed mDNS answer from {IP}", result.RemoteEndPoint.Address);
            }
        }
    }

    /// <summary>
    /// Records of the answers, keyed by owner name (without the trailing dot, case ignored).
    /// </summary>
    private sealed class Records
    {
        private readonly Dictionary<string, HashSet<string>> _ptr = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, (string Host, int Port)> Srv { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Dictionary<string, string>> Txt { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> A { get; } = new(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<string> Targets(string name) => _ptr.GetValueOrDefault(name) ?? [];

        public void Read(byte[] message)
        {
            // Responses only (QR bit); questions are skipped, every answer, authority and additional record read.
            if (message.Length < 12 || (message[2] & 0x80) == 0)
                return;
            var position = 12;
            for (var i = ReadUInt16(message, 4); i > 0; i--)
            {
                ReadName(message, ref position);
                position += 4;
            }
            for (var i = ReadUInt16(message, 6) + ReadUInt16(message, 8) + ReadUInt16(message, 10); i > 0; i--)
            {
                var name = ReadName(message, ref position);
                var type = ReadUInt16(message, position);
                var start = position + 10;
                var end = start + ReadUInt16(message, position + 8);
                var data = start;
                switch (type)
                {
                    case TypePtr:
                        if (!_ptr.TryGetValue(name, out var targets))
                            _ptr[name] = targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        targets.Add(ReadName(message, ref data));
                        break;
                    case TypeSrv:
                        data += 6;
                        Srv[name] = (ReadName(message, ref data), ReadUInt16(message, start + 4));
                        break;
                    case TypeTxt:
                        var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        while (data < end)
                        {
                            var entry = Encoding.UTF8.GetString(message, data + 1, message[data]);
                            data += message[data] + 1;
                            var equals = entry.IndexOf('=');
                            if (entry.Length > 0)
                                txt.TryAdd(equals < 0 ? entry : entry[..equals], equals < 0 ? "" : entry[(equals + 1)..]);
                        }
                        Txt[name] = txt;
                        break;
                    case TypeA when end - start == 4:
                        A[name] = new IPAddress(message.AsSpan(start, 4)).ToString();
                        break;
                }
                position = end;
            }
        }

        private static int ReadUInt16(byte[] message, int offset) =>
            BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset, 2));

        /// <summary>
        /// Reads a name, following compression pointers (bounded, so a pointer loop cannot hang).
        /// </summary>
        private static string ReadName(byte[] message, ref int position)
        {
            var labels = new List<string>();
            var offset = position;
            var jumps = 0;
            while (message[offset] != 0)
            {
                if ((message[offset] & 0xC0) == 0xC0)
                {
                    if (jumps++ == 0)
                        position = offset + 2;
                    if (jumps > 32)
                        throw new ArgumentException("mDNS name pointer loop");
                    offset = ((message[offset] & 0x3F) << 8) | message[offset + 1];
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(message, offset + 1, message[offset]));
                offset += message[offset] + 1;
            }
            if (jumps == 0)
                position = offset + 1;
            return string.Join('.', labels);
        }
    }
}
