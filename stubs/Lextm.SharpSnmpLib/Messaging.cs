// Stand-in for Lextm.SharpSnmpLib, written from the callers in src/ (SnmpScanner, SnmpTableWalker).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public sealed class TimeoutException(string message) : Exception(message);

public interface ISnmpPdu
{
    SnmpType TypeCode { get; }
    Integer32 ErrorStatus { get; }
    IList<Variable> Variables { get; }
}

public interface ISnmpMessage
{
    internal SnmpMessage Body { get; }
}

public sealed class GetRequestMessage : ISnmpMessage
{
    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) =>
        Body = SnmpMessage.V3(SnmpType.GetRequestPdu, messageId, requestId, userName, variables, privacy, maxMessageSize, report);

    SnmpMessage ISnmpMessage.Body => Body;
    private SnmpMessage Body { get; }
}

public sealed class GetNextRequestMessage : ISnmpMessage
{
    public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables) =>
        Body = SnmpMessage.ForCommunity(SnmpType.GetNextRequestPdu, version, requestId, community, variables);

    public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) =>
        Body = SnmpMessage.V3(SnmpType.GetNextRequestPdu, messageId, requestId, userName, variables, privacy, maxMessageSize, report);

    SnmpMessage ISnmpMessage.Body => Body;
    private SnmpMessage Body { get; }
}

// The agent's answer to discovery: carries its engine id, boots and time.
public sealed class ReportMessage : ISnmpMessage
{
    internal ReportMessage(SnmpMessage body) => Body = body;
    SnmpMessage ISnmpMessage.Body => Body;
    private SnmpMessage Body { get; }
}

internal sealed class ResponseMessage(SnmpMessage body) : ISnmpMessage
{
    SnmpMessage ISnmpMessage.Body => body;
}

// RFC 3414 4: an unauthenticated request with an empty engine id and user, answered by a report.
public sealed class Discovery
{
    private readonly SnmpMessage _request;

    internal Discovery(SnmpType pduType) => _request = new SnmpMessage
    {
        Version = VersionCode.V3,
        MessageId = Messenger.NextMessageId,
        Pdu = new SnmpPdu(pduType, Messenger.NextRequestId, []),
    };

    public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
    {
        var response = Transport.Exchange(_request, receiver, timeout);
        if (response.EngineId.Length == 0) throw new InvalidOperationException("discovery reply carries no engine id");
        return new ReportMessage(response);
    }
}

public static class Messenger
{
    private static int _messageId = Random.Shared.Next(1, int.MaxValue / 2);
    private static int _requestId = Random.Shared.Next(1, int.MaxValue / 2);

    public static int NextMessageId => Interlocked.Increment(ref _messageId) & int.MaxValue;
    public static int NextRequestId => Interlocked.Increment(ref _requestId) & int.MaxValue;
    public static int MaxMessageSize => 65507; // largest UDP/IPv4 payload

    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community,
        IList<Variable> variables, int timeout)
    {
        if (version == VersionCode.V3) throw new NotSupportedException("use GetRequestMessage for SNMPv3");
        var request = SnmpMessage.ForCommunity(SnmpType.GetRequestPdu, version, NextRequestId, community, variables);
        var pdu = Transport.Request(request, endpoint, timeout).Pdu;
        // A nonzero error status throws InvalidOperationException in this stub, where the
        // library's Messenger.Get throws its ErrorException.
        if (pdu.ErrorStatus != 0)
            throw new InvalidOperationException($"SNMP error status {pdu.ErrorStatus} at index {pdu.ErrorIndex} from {endpoint}");
        return pdu.Variables;
    }

    public static Discovery GetNextDiscovery(SnmpType type) => new(type);
}

public static class MessageExtension
{
    public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver) =>
        new ResponseMessage(Transport.Request(request.Body, receiver, timeout));

    public static ISnmpPdu Pdu(this ISnmpMessage message) => message.Body.Pdu;
}

internal sealed class SnmpPdu(SnmpType type, int requestId, IList<Variable> variables) : ISnmpPdu
{
    public SnmpType TypeCode => type;
    public int RequestId => requestId;
    public int ErrorStatus { get; init; }
    public int ErrorIndex { get; init; }
    public IList<Variable> Variables => variables;
    Integer32 ISnmpPdu.ErrorStatus => new(Ber.Integer(ErrorStatus)[2..]); // INTEGER content octets

    public byte[] Encode() => Ber.Tlv((byte)type, Ber.Integer(requestId), Ber.Integer(ErrorStatus), Ber.Integer(ErrorIndex),
        Ber.Tlv(0x30, variables.Select(v => Ber.Tlv(0x30, Ber.Encode(v.Id), Ber.Encode(v.Data))).ToArray()));

    public static SnmpPdu Decode(BerReader r)
    {
        var t = r.Next();
        var p = new BerReader(r.Buf, t.Start, t.Start + t.Length);
        int id = (int)p.Int(), status = (int)p.Int(), index = (int)p.Int();
        var list = new List<Variable>();
        var vbs = p.Enter(0x30);
        while (vbs.More)
        {
            var vb = vbs.Enter(0x30);
            var oid = ObjectIdentifier.Decode(vb.Expect(0x06).Content);
            var v = vb.Next();
            list.Add(new Variable(oid, Ber.Decode(v.Tag, vb.Buf[v.Start..(v.Start + v.Length)])));
        }
        return new SnmpPdu((SnmpType)t.Tag, id, list) { ErrorStatus = status, ErrorIndex = index };
    }
}

// One SNMP message: v1/v2c community form or v3 with USM (RFC 3412/3414).
internal sealed class SnmpMessage
{
    public VersionCode Version { get; init; }
    public byte[] Community { get; init; } = [];
    public required SnmpPdu Pdu { get; init; }
    // v3 only
    public int MessageId { get; init; }
    public int MaxSize { get; init; } = Messenger.MaxMessageSize;
    public byte Flags { get; init; } = 0x04; // reportable
    public byte[] EngineId { get; init; } = [];
    public int Boots { get; init; }
    public int Time { get; init; }
    public byte[] User { get; init; } = [];
    public IPrivacyProvider Privacy { get; init; } = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
    public long ReceivedAt { get; init; } = Stopwatch.GetTimestamp();

    public static SnmpMessage ForCommunity(SnmpType type, VersionCode version, int requestId, OctetString community, IList<Variable> variables) =>
        version == VersionCode.V3
            ? throw new NotSupportedException("SNMPv3 needs the user-based constructor")
            : new() { Version = version, Community = community.Bytes, Pdu = new SnmpPdu(type, requestId, variables) };

    public static SnmpMessage V3(SnmpType type, int messageId, int requestId, OctetString user, IList<Variable> variables,
        IPrivacyProvider privacy, int maxSize, ISnmpMessage report)
    {
        var r = report.Body;
        bool auth = privacy.Auth is not DefaultAuthenticationProvider, priv = privacy is not DefaultPrivacyProvider;
        return new()
        {
            Version = VersionCode.V3, MessageId = messageId, MaxSize = maxSize, User = user.Bytes, Privacy = privacy,
            Flags = (byte)(0x04 | (auth ? 1 : 0) | (priv ? 2 : 0)),
            EngineId = r.EngineId, Boots = r.Boots,
            Time = r.Time + (int)Stopwatch.GetElapsedTime(r.ReceivedAt).TotalSeconds,
            Pdu = new SnmpPdu(type, requestId, variables),
        };
    }

    public byte[] Encode()
    {
        if (Version != VersionCode.V3)
            return Ber.Tlv(0x30, Ber.Integer((int)Version), Ber.Octets(Community), Pdu.Encode());

        var scoped = Ber.Tlv(0x30, Ber.Octets(EngineId), Ber.Octets([]), Pdu.Encode());
        byte[] data = scoped, privParams = [];
        if ((Flags & 2) != 0)
        {
            var (cipher, p) = Privacy.Encrypt(scoped, EngineId, Boots, Time)
                ?? throw new InvalidOperationException("privacy flag without a privacy protocol");
            data = Ber.Octets(cipher);
            privParams = p;
        }
        bool auth = (Flags & 1) != 0;
        var privTlv = Ber.Octets(privParams);
        var sec = Ber.Tlv(0x30, Ber.Octets(EngineId), Ber.Integer(Boots), Ber.Integer(Time), Ber.Octets(User),
            Ber.Octets(new byte[auth ? 12 : 0]), privTlv);
        var msg = Ber.Tlv(0x30, Ber.Integer(3),
            Ber.Tlv(0x30, Ber.Integer(MessageId), Ber.Integer(MaxSize), Ber.Octets([Flags]), Ber.Integer(3)),
            Ber.Octets(sec), data);
        if (auth)
        {
            // The security parameters end right before msgData; the 12 zero octets of
            // msgAuthenticationParameters sit right before the privacy parameters TLV.
            int at = msg.Length - data.Length - privTlv.Length - 12;
            var mac = Privacy.Auth.Sign(EngineId, msg) ?? throw new InvalidOperationException("no authentication key");
            mac.CopyTo(msg, at);
        }
        return msg;
    }

    // privacy: the request's provider, used to decrypt and to check the response's digest.
    public static SnmpMessage Decode(byte[] buf, IPrivacyProvider privacy)
    {
        var m = new BerReader(buf, 0, buf.Length).Enter(0x30);
        var version = (VersionCode)m.Int();
        if (version != VersionCode.V3)
            return new() { Version = version, Community = m.Octets(), Pdu = SnmpPdu.Decode(m) };

        var h = m.Enter(0x30);
        int messageId = (int)h.Int(), maxSize = (int)h.Int();
        var flags = h.Octets();
        if (flags.Length != 1 || h.Int() != 3) throw new FormatException("unsupported v3 header");
        var s = new BerReader(buf, m.Expect(0x04).Start, buf.Length).Enter(0x30);
        var engineId = s.Octets();
        int boots = (int)s.Int(), time = (int)s.Int();
        var user = s.Octets();
        var (authAt, authParams) = s.Expect(0x04);
        var privParams = s.Octets();

        if ((flags[0] & 1) != 0)
        {
            var copy = (byte[])buf.Clone();
            Array.Clear(copy, authAt, authParams.Length);
            var mac = privacy.Auth.Sign(engineId, copy);
            if (mac == null || authParams.Length != 12 || !CryptographicOperations.FixedTimeEquals(mac, authParams))
                throw new CryptographicException("response failed authentication");
        }

        BerReader scoped = m;
        if ((flags[0] & 2) != 0)
        {
            var plain = privacy.Decrypt(m.Octets(), engineId, boots, time, privParams);
            scoped = new BerReader(plain, 0, plain.Length); // DES padding after the scoped PDU is ignored
        }
        var sp = scoped.Enter(0x30);
        sp.Octets(); // contextEngineID
        sp.Octets(); // contextName
        return new()
        {
            Version = version, MessageId = messageId, MaxSize = maxSize, Flags = flags[0], EngineId = engineId,
            Boots = boots, Time = time, User = user, Privacy = privacy, Pdu = SnmpPdu.Decode(sp),
        };
    }
}

internal static class Transport
{
    // Sends the request and waits for the matching reply (same request id, or message id for v3).
    public static SnmpMessage Exchange(SnmpMessage request, IPEndPoint receiver, int timeout)
    {
        using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.SendTo(request.Encode(), receiver);
        var deadline = Environment.TickCount64 + timeout;
        var buf = new byte[65536];
        while (true)
        {
            long left = deadline - Environment.TickCount64;
            if (left <= 0 || !socket.Poll((int)Math.Min(left * 1000, int.MaxValue), SelectMode.SelectRead))
                throw new TimeoutException($"no SNMP response from {receiver} within {timeout} ms");
            EndPoint from = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int n;
            try { n = socket.ReceiveFrom(buf, ref from); }
            catch (SocketException) { continue; } // e.g. ICMP port unreachable reported on Windows
            if (!((IPEndPoint)from).Address.Equals(receiver.Address)) continue;
            SnmpMessage response;
            try { response = SnmpMessage.Decode(buf[..n], request.Privacy); }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) { continue; }
            bool match = request.Version == VersionCode.V3
                ? response.MessageId == request.MessageId
                : response.Version == request.Version && response.Pdu.RequestId == request.Pdu.RequestId;
            if (match) return response;
        }
    }

    // Exchange plus the checks a request needs: a response, authenticated where the request was. A v3
    // report (unknown user, wrong digest) and an error status are handed to the caller, which reads them.
    public static SnmpMessage Request(SnmpMessage request, IPEndPoint receiver, int timeout)
    {
        var response = Exchange(request, receiver, timeout);
        if (response.Pdu.TypeCode == SnmpType.ReportPdu) return response;
        if (response.Pdu.TypeCode != SnmpType.ResponsePdu)
            throw new InvalidOperationException($"unexpected PDU {response.Pdu.TypeCode} from {receiver}");
        if ((request.Flags & 1) != 0 && (response.Flags & 1) == 0)
            throw new CryptographicException($"unauthenticated response from {receiver}");
        return response;
    }
}
