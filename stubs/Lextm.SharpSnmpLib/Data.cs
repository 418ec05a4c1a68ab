// Stand-in for Lextm.SharpSnmpLib, written from the callers in src/ (SnmpScanner, SnmpTableWalker).
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

// Values are the BER tags.
public enum SnmpType
{
    Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06,
    IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Counter64 = 0x46,
    NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
    GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, ReportPdu = 0xA8,
}

public interface ISnmpData
{
    SnmpType TypeCode { get; }
    internal byte[] Raw { get; } // BER content octets
}

public sealed class ObjectIdentifier : ISnmpData
{
    private readonly uint[] _ids;
    private readonly string _text;

    public ObjectIdentifier(string text) : this(text.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray()) { }

    internal ObjectIdentifier(uint[] ids)
    {
        if (ids.Length < 2 || ids[0] > 2) throw new ArgumentException("OID needs at least two components, the first 0-2");
        _ids = ids;
        _text = string.Join('.', ids);
    }

    public SnmpType TypeCode => SnmpType.ObjectIdentifier;
    public override string ToString() => _text;

    byte[] ISnmpData.Raw
    {
        get
        {
            var b = new List<byte>();
            void Add(ulong v)
            {
                int n = 1;
                while (n < 10 && v >> (7 * n) != 0) n++;
                for (int i = n - 1; i >= 0; i--) b.Add((byte)(((v >> (7 * i)) & 0x7F) | (i > 0 ? 0x80u : 0)));
            }
            Add(_ids[0] * 40UL + _ids[1]);
            foreach (var id in _ids.Skip(2)) Add(id);
            return b.ToArray();
        }
    }

    internal static ObjectIdentifier Decode(ReadOnlySpan<byte> raw)
    {
        var ids = new List<uint>();
        ulong v = 0;
        foreach (var x in raw)
        {
            v = (v << 7) | (uint)(x & 0x7F);
            if ((x & 0x80) != 0) continue;
            if (ids.Count == 0) { var first = Math.Min(v / 40, 2); ids.Add((uint)first); ids.Add((uint)(v - first * 40)); }
            else ids.Add((uint)v);
            v = 0;
        }
        return new ObjectIdentifier(ids.ToArray());
    }
}

public sealed class OctetString : ISnmpData
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly byte[] _raw;

    public OctetString(string text) : this(Encoding.UTF8.GetBytes(text)) { }
    internal OctetString(byte[] raw) => _raw = raw;

    public SnmpType TypeCode => SnmpType.OctetString;
    byte[] ISnmpData.Raw => _raw;
    internal byte[] Bytes => _raw;

    // UTF-8 when the bytes are valid, printable UTF-8; otherwise one char per byte (Latin-1),
    // so binary values such as a 6-byte MAC keep one char per octet.
    public override string ToString()
    {
        try
        {
            var s = StrictUtf8.GetString(_raw);
            if (s.All(c => !char.IsControl(c) || c is '\r' or '\n' or '\t')) return s;
        }
        catch (DecoderFallbackException) { }
        return Encoding.Latin1.GetString(_raw);
    }
}

public sealed class Integer32 : ISnmpData
{
    private readonly byte[] _raw;
    internal Integer32(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.Integer32;
    byte[] ISnmpData.Raw => _raw;
    public int ToInt32() => (int)Ber.ToLong(_raw);
    public override string ToString() => ToInt32().ToString();
}

public sealed class Counter32 : ISnmpData
{
    private readonly byte[] _raw;
    internal Counter32(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.Counter32;
    byte[] ISnmpData.Raw => _raw;
    public uint ToUInt32() => (uint)Ber.ToULong(_raw);
    public override string ToString() => ToUInt32().ToString();
}

public sealed class Gauge32 : ISnmpData
{
    private readonly byte[] _raw;
    internal Gauge32(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.Gauge32;
    byte[] ISnmpData.Raw => _raw;
    public uint ToUInt32() => (uint)Ber.ToULong(_raw);
    public override string ToString() => ToUInt32().ToString();
}

public sealed class TimeTicks : ISnmpData
{
    private readonly byte[] _raw;
    internal TimeTicks(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.TimeTicks;
    byte[] ISnmpData.Raw => _raw;
    public uint ToUInt32() => (uint)Ber.ToULong(_raw);
    public override string ToString() => TimeSpan.FromMilliseconds(ToUInt32() * 10L).ToString();
}

public sealed class Counter64 : ISnmpData
{
    private readonly byte[] _raw;
    internal Counter64(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.Counter64;
    byte[] ISnmpData.Raw => _raw;
    public ulong ToUInt64() => Ber.ToULong(_raw);
    public override string ToString() => ToUInt64().ToString();
}

public sealed class IP : ISnmpData
{
    private readonly byte[] _raw;
    internal IP(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.IPAddress;
    byte[] ISnmpData.Raw => _raw;
    public override string ToString() => _raw.Length == 4 ? new IPAddress(_raw).ToString() : Convert.ToHexString(_raw);
}

public sealed class Null : ISnmpData
{
    public SnmpType TypeCode => SnmpType.Null;
    byte[] ISnmpData.Raw => [];
    public override string ToString() => "Null";
}

public sealed class NoSuchObject : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchObject;
    byte[] ISnmpData.Raw => [];
    public override string ToString() => "NoSuchObject";
}

public sealed class NoSuchInstance : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchInstance;
    byte[] ISnmpData.Raw => [];
    public override string ToString() => "NoSuchInstance";
}

public sealed class EndOfMibView : ISnmpData
{
    public SnmpType TypeCode => SnmpType.EndOfMibView;
    byte[] ISnmpData.Raw => [];
    public override string ToString() => "EndOfMibView";
}

// Any other tag (Opaque, NsapAddress, ...): kept raw, shown as hex.
internal sealed class RawData(SnmpType type, byte[] raw) : ISnmpData
{
    public SnmpType TypeCode => type;
    byte[] ISnmpData.Raw => raw;
    public override string ToString() => Convert.ToHexString(raw);
}

public sealed class Variable
{
    public Variable(ObjectIdentifier id) : this(id, new Null()) { }
    public Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
    public ObjectIdentifier Id { get; }
    public ISnmpData Data { get; }
    public override string ToString() => $"{Id} = {Data}";
}
