// Stand-in for Lextm.SharpSnmpLib, written from the callers in src/ (SnmpScanner, SnmpTableWalker).
namespace Lextm.SharpSnmpLib;

// Minimal BER (X.690 definite length) encoder and decoder for SNMP messages.
internal static class Ber
{
    public static byte[] Tlv(byte tag, params byte[][] parts)
    {
        int n = parts.Sum(p => p.Length);
        byte[] len = n < 0x80 ? [(byte)n]
            : n < 0x100 ? [0x81, (byte)n]
            : n < 0x10000 ? [0x82, (byte)(n >> 8), (byte)n]
            : [0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n];
        var r = new byte[1 + len.Length + n];
        r[0] = tag;
        len.CopyTo(r, 1);
        int o = 1 + len.Length;
        foreach (var p in parts) { p.CopyTo(r, o); o += p.Length; }
        return r;
    }

    public static byte[] Integer(long v)
    {
        int n = 8;
        while (n > 1 && (v >> (8 * (n - 1) - 1)) is 0 or -1) n--; // drop redundant sign octets
        var c = new byte[n];
        for (int i = 0; i < n; i++) c[i] = (byte)(v >> (8 * (n - 1 - i)));
        return Tlv(0x02, c);
    }

    public static byte[] Octets(byte[] b) => Tlv(0x04, b);
    public static byte[] Encode(ISnmpData d) => Tlv((byte)d.TypeCode, d.Raw);

    public static long ToLong(ReadOnlySpan<byte> b)
    {
        if (b.Length is 0 or > 8) throw new FormatException("bad INTEGER length");
        long v = (sbyte)b[0];
        for (int i = 1; i < b.Length; i++) v = (v << 8) | b[i];
        return v;
    }

    public static ulong ToULong(ReadOnlySpan<byte> b)
    {
        while (b.Length > 1 && b[0] == 0) b = b[1..];
        if (b.Length is 0 or > 8) throw new FormatException("bad unsigned length");
        ulong v = 0;
        foreach (var x in b) v = (v << 8) | x;
        return v;
    }

    public static ISnmpData Decode(byte tag, byte[] c) => (SnmpType)tag switch
    {
        SnmpType.Integer32 => new Integer32(c),
        SnmpType.OctetString => new OctetString(c),
        SnmpType.Null => new Null(),
        SnmpType.ObjectIdentifier => ObjectIdentifier.Decode(c),
        SnmpType.IPAddress => new IP(c),
        SnmpType.Counter32 => new Counter32(c),
        SnmpType.Gauge32 => new Gauge32(c),
        SnmpType.TimeTicks => new TimeTicks(c),
        SnmpType.Counter64 => new Counter64(c),
        SnmpType.NoSuchObject => new NoSuchObject(),
        SnmpType.NoSuchInstance => new NoSuchInstance(),
        SnmpType.EndOfMibView => new EndOfMibView(),
        _ => new RawData((SnmpType)tag, c),
    };
}

// Reads consecutive TLVs from Buf[Pos..End].
internal sealed class BerReader(byte[] buf, int pos, int end)
{
    public byte[] Buf { get; } = buf;
    public int Pos { get; private set; } = pos;
    public bool More => Pos < end;

    public (byte Tag, int Start, int Length) Next()
    {
        if (Pos + 2 > end) throw new FormatException("truncated BER");
        byte tag = Buf[Pos++];
        int len = Buf[Pos++];
        if (len >= 0x80)
        {
            int k = len & 0x7F;
            if (k is 0 or > 3 || Pos + k > end) throw new FormatException("bad BER length");
            len = 0;
            while (k-- > 0) len = (len << 8) | Buf[Pos++];
        }
        if (Pos + len > end) throw new FormatException("truncated BER");
        int start = Pos;
        Pos += len;
        return (tag, start, len);
    }

    public (int Start, byte[] Content) Expect(byte tag)
    {
        var t = Next();
        if (t.Tag != tag) throw new FormatException($"expected tag 0x{tag:X2}, got 0x{t.Tag:X2}");
        return (t.Start, Buf[t.Start..(t.Start + t.Length)]);
    }

    public BerReader Enter(byte tag)
    {
        var t = Next();
        if (t.Tag != tag) throw new FormatException($"expected tag 0x{tag:X2}, got 0x{t.Tag:X2}");
        return new BerReader(Buf, t.Start, t.Start + t.Length);
    }

    public long Int() => Ber.ToLong(Expect(0x02).Content);
    public byte[] Octets() => Expect(0x04).Content;
}
