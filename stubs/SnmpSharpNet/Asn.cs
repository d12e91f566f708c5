// Stand-in for the SnmpSharpNet library, written from this project's callers (src/) and the
// SNMP RFCs (RFC 3416 PDUs, X.690 BER). Only the members the project uses are public.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet
{
    public enum SnmpVersion { Ver1 = 0, Ver2 = 1, Ver3 = 3 }

    // Values are the BER context tags of the PDUs (RFC 3416, RFC 1157 for Trap).
    public enum PduType : byte { Get = 0xA0, Response = 0xA2, Set = 0xA3, Trap = 0xA4, V2Trap = 0xA7, Report = 0xA8 }

    public enum AuthenticationDigests { None = 0, MD5, SHA1 }

    public enum PrivacyProtocols { None = 0, DES, AES128, AES192, AES256, TripleDES }

    // BER (X.690) encoding helpers.
    internal static class Ber
    {
        public static byte[] Tlv(byte tag, byte[] c)
        {
            var o = new List<byte>(c.Length + 6) { tag };
            if (c.Length < 0x80) o.Add((byte)c.Length);
            else
            {
                var l = new List<byte>();
                for (int n = c.Length; n > 0; n >>= 8) l.Insert(0, (byte)n);
                o.Add((byte)(0x80 | l.Count)); o.AddRange(l);
            }
            o.AddRange(c);
            return o.ToArray();
        }
        public static byte[] Seq(byte tag, params byte[][] parts) => Tlv(tag, parts.SelectMany(p => p).ToArray());
        public static byte[] Int(long v)
        {
            var b = new List<byte>();
            while (true)
            {
                b.Insert(0, (byte)v); v >>= 8;
                if ((v == 0 && (b[0] & 0x80) == 0) || (v == -1 && (b[0] & 0x80) != 0)) return b.ToArray();
            }
        }
        public static byte[] UInt(ulong v)
        {
            var b = new List<byte>();
            do { b.Insert(0, (byte)v); v >>= 8; } while (v != 0);
            if ((b[0] & 0x80) != 0) b.Insert(0, 0);
            return b.ToArray();
        }
        public static byte[] I(long v) => Tlv(2, Int(v));
        public static byte[] S(byte[] b) => Tlv(4, b);
    }

    // BER reader over buf[pos..end); throws InvalidDataException on malformed input.
    internal class BerReader
    {
        readonly byte[] d; int pos; readonly int end;
        public BerReader(byte[] data, int start, int end) { d = data; pos = start; this.end = Math.Min(end, data.Length); }
        public bool More => pos < end;
        public int Read(out byte tag, out int len)
        {
            if (pos + 2 > end) throw new InvalidDataException("Truncated BER data");
            tag = d[pos++]; len = d[pos++];
            if ((len & 0x80) != 0)
            {
                int k = len & 0x7F; len = 0;
                if (k == 0 || k > 3 || pos + k > end) throw new InvalidDataException("Bad BER length");
                while (k-- > 0) len = (len << 8) | d[pos++];
            }
            if (pos + len > end) throw new InvalidDataException("Truncated BER data");
            int s = pos; pos += len; return s;
        }
        public int Expect(byte tag, out int len)
        {
            int s = Read(out byte t, out len);
            if (t != tag) throw new InvalidDataException($"Expected BER tag 0x{tag:x2}, found 0x{t:x2}");
            return s;
        }
        public BerReader Enter(out byte tag) { int s = Read(out tag, out int l); return new BerReader(d, s, s + l); }
        public BerReader Enter(byte tag) { int s = Expect(tag, out int l); return new BerReader(d, s, s + l); }
        public long ReadInt() { int s = Expect(2, out int l); return AsnType.Signed(d, s, l); }
        public byte[] ReadOctets() { int s = Expect(4, out int l); return AsnType.Sub(d, s, l); }
        public AsnType ReadValue() { int s = Read(out byte t, out int l); return AsnType.Decode(t, d, s, l); }
        public T Read<T>() where T : AsnType => ReadValue() as T ?? throw new InvalidDataException("Unexpected BER value type");
    }

    public abstract class AsnType
    {
        internal abstract byte Tag { get; }
        internal abstract byte[] Content();
        internal byte[] Encode() => Ber.Tlv(Tag, Content());

        internal static byte[] Sub(byte[] d, int s, int l) { var r = new byte[l]; Buffer.BlockCopy(d, s, r, 0, l); return r; }
        internal static long Signed(byte[] d, int s, int l)
        {
            if (l > 8) throw new InvalidDataException("Integer too long");
            long v = l > 0 && (d[s] & 0x80) != 0 ? -1 : 0;
            for (int i = 0; i < l; i++) v = (v << 8) | d[s + i];
            return v;
        }
        static ulong Unsigned(byte[] d, int s, int l)
        {
            ulong v = 0;
            for (int i = 0; i < l; i++) v = (v << 8) | d[s + i];
            return v;
        }
        internal static AsnType Decode(byte tag, byte[] d, int s, int l)
        {
            switch (tag)
            {
                case 0x02: return new Integer32((int)Signed(d, s, l));
                case 0x04: case 0x44: return new OctetString(Sub(d, s, l)); // OCTET STRING, Opaque
                case 0x06: return new Oid(d, s, l);
                case 0x40: return new IpAddress(Sub(d, s, l));
                case 0x41: return new Counter32((uint)Unsigned(d, s, l));
                case 0x42: return new Gauge32((uint)Unsigned(d, s, l));
                case 0x43: return new TimeTicks((uint)Unsigned(d, s, l));
                case 0x46: return new Counter64(Unsigned(d, s, l));
                // Every tag not listed here decodes to Null, including the noSuchObject,
                // noSuchInstance and endOfMibView tags. SnmpSharpNet instead has its own
                // NoSuchObject, NoSuchInstance and EndOfMibView classes for those three, so type
                // checks against them never match a value from this stub.
                default: return new Null(tag); // NULL, noSuchObject, noSuchInstance, endOfMibView
            }
        }
    }

    public class Integer32 : AsnType
    {
        readonly int v;
        public Integer32(string value) { v = int.Parse(value.Trim(), CultureInfo.InvariantCulture); }
        internal Integer32(int value) { v = value; }
        internal override byte Tag => 0x02;
        internal override byte[] Content() => Ber.Int(v);
        public override string ToString() => v.ToString(CultureInfo.InvariantCulture);
    }

    // Base of the unsigned 32-bit application types.
    public abstract class UInteger32 : AsnType
    {
        readonly uint v;
        internal UInteger32(uint value) { v = value; }
        internal UInteger32(string value) { v = uint.Parse(value.Trim(), CultureInfo.InvariantCulture); }
        internal override byte[] Content() => Ber.UInt(v);
        public override string ToString() => v.ToString(CultureInfo.InvariantCulture);
    }

    public class Counter32 : UInteger32
    {
        public Counter32(string value) : base(value) { }
        internal Counter32(uint value) : base(value) { }
        internal override byte Tag => 0x41;
    }

    public class Gauge32 : UInteger32
    {
        public Gauge32(string value) : base(value) { }
        internal Gauge32(uint value) : base(value) { }
        internal override byte Tag => 0x42;
    }

    /// <summary>
    /// TimeTicks prints as a bare count of hundredths of a second, because it uses UInteger32's
    /// ToString. SnmpSharpNet's TimeTicks overrides ToString to print days, hours, minutes, seconds
    /// and milliseconds, for example "0d 1h 2m 3s 40ms".
    /// </summary>
    public class TimeTicks : UInteger32
    {
        internal TimeTicks(uint value) : base(value) { }
        internal override byte Tag => 0x43;
    }

    public class Counter64 : AsnType
    {
        readonly ulong v;
        internal Counter64(ulong value) { v = value; }
        internal override byte Tag => 0x46;
        internal override byte[] Content() => Ber.UInt(v);
        public override string ToString() => v.ToString(CultureInfo.InvariantCulture);
    }

    // NULL and the SNMPv2 exception values (RFC 3416: noSuchObject, noSuchInstance, endOfMibView).
    public class Null : AsnType
    {
        readonly byte tag;
        public Null() { tag = 0x05; }
        internal Null(byte t) { tag = t; }
        internal override byte Tag => tag;
        internal override byte[] Content() => new byte[0];
        public override string ToString() =>
            tag == 0x05 ? "Null" : tag == 0x80 ? "noSuchObject" : tag == 0x81 ? "noSuchInstance" : tag == 0x82 ? "endOfMibView" : $"Unknown(0x{tag:x2})";
    }

    public class OctetString : AsnType
    {
        static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);
        byte[] data = new byte[0];
        public OctetString() { }
        public OctetString(string value) { if (value != null) data = Encoding.UTF8.GetBytes(value); }
        internal OctetString(byte[] value) { data = value ?? new byte[0]; }
        internal byte[] Bytes => data;
        public int Length => data.Length;
        // Copies the other string's bytes; null leaves this string empty.
        public void Set(OctetString value) { data = value == null ? new byte[0] : (byte[])value.data.Clone(); }
        internal override byte Tag => 0x04;
        internal override byte[] Content() => data;
        public override bool Equals(object obj) => obj is OctetString o && o.data.SequenceEqual(data);
        public override int GetHashCode() => ToString().GetHashCode();
        // Text when the bytes are UTF-8 without control characters, else lowercase hex digits.
        public override string ToString()
        {
            try
            {
                string s = Utf8Strict.GetString(data);
                if (s.All(c => !char.IsControl(c) || c == '\r' || c == '\n' || c == '\t')) return s;
            }
            catch (ArgumentException) { }
            return string.Concat(data.Select(b => b.ToString("x2")));
        }
    }

    public class Oid : AsnType
    {
        readonly uint[] arcs;
        public Oid(string value)
        {
            try { arcs = value.Trim().TrimStart('.').Split('.').Select(a => uint.Parse(a, CultureInfo.InvariantCulture)).ToArray(); }
            catch (Exception e) { throw new FormatException("Invalid OID '" + value + "'", e); }
            if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] > 39)) throw new FormatException("Invalid OID '" + value + "'");
        }
        internal Oid(byte[] d, int s, int l)
        {
            var a = new List<uint>(); ulong v = 0;
            for (int i = s; i < s + l; i++)
            {
                v = (v << 7) | (uint)(d[i] & 0x7F);
                if ((d[i] & 0x80) != 0) continue;
                if (a.Count == 0) { uint f = v < 40 ? 0u : v < 80 ? 1u : 2u; a.Add(f); a.Add((uint)(v - 40 * f)); }
                else a.Add((uint)v);
                v = 0;
            }
            arcs = a.ToArray();
        }
        internal override byte Tag => 0x06;
        internal override byte[] Content()
        {
            var o = new List<byte>();
            for (int i = 1; i < arcs.Length; i++)
            {
                ulong v = i == 1 ? arcs[0] * 40UL + arcs[1] : arcs[i];
                var g = new List<byte> { (byte)(v & 0x7F) };
                for (v >>= 7; v > 0; v >>= 7) g.Insert(0, (byte)(0x80 | (v & 0x7F)));
                o.AddRange(g);
            }
            return o.ToArray();
        }
        public override bool Equals(object obj) => obj is Oid o && o.arcs.SequenceEqual(arcs);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => string.Join(".", arcs);
    }

    public class IpAddress : AsnType
    {
        readonly byte[] b;
        public IpAddress(string value)
        {
            b = (IPAddress.TryParse(value.Trim(), out IPAddress a) ? a
                : Dns.GetHostAddresses(value.Trim()).First(x => x.AddressFamily == AddressFamily.InterNetwork)).GetAddressBytes();
        }
        internal IpAddress(byte[] value) { b = value; }
        public static explicit operator IPAddress(IpAddress value) => new IPAddress(value.b);
        internal override byte Tag => 0x40;
        internal override byte[] Content() => b;
        public override string ToString() => b.Length == 16 ? new IPAddress(b).ToString() : string.Join(".", b);
    }

    public class Vb
    {
        public Vb() { }
        internal Vb(Oid oid, AsnType value) { Oid = oid; Value = value; }
        public Oid Oid { get; set; }
        public AsnType Value { get; set; }
        public override string ToString() => $"{Oid}: {Value}";
    }

    public class VbList : IEnumerable<Vb>
    {
        readonly List<Vb> list = new List<Vb>();
        // Adds the OID with a NULL value, as a get request carries it.
        public void Add(string oid) => list.Add(new Vb(new Oid(oid), new Null()));
        public void Add(Oid oid, AsnType value) => list.Add(new Vb(oid, value));
        public void Clear() => list.Clear();
        public bool ContainsOid(Oid oid) => list.Any(v => oid != null && oid.Equals(v.Oid));
        public Vb this[int index] => list[index];
        public int Count => list.Count;
        public IEnumerator<Vb> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

        internal byte[] Encode() => Ber.Seq(0x30, list.Select(v => Ber.Seq(0x30, v.Oid.Encode(), (v.Value ?? new Null()).Encode())).ToArray());
        internal static VbList Decode(BerReader r)
        {
            var l = new VbList();
            for (var seq = r.Enter(0x30); seq.More;)
            {
                var e = seq.Enter(0x30);
                l.list.Add(new Vb(e.Read<Oid>(), e.ReadValue()));
            }
            return l;
        }
    }

    public class Pdu
    {
        static readonly string[] Errors = { "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess",
            "wrongType", "wrongLength", "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue",
            "resourceUnavailable", "commitFailed", "undoFailed", "authorizationError", "notWritable", "inconsistentName" };
        public Pdu(PduType type) { Type = type; }
        public PduType Type { get; set; }
        public VbList VbList { get; internal set; } = new VbList();
        internal int RequestId, ErrorStatus, ErrorIndex;
        internal string ErrorText => (ErrorStatus >= 0 && ErrorStatus < Errors.Length ? Errors[ErrorStatus] : "error " + ErrorStatus) + " (index " + ErrorIndex + ")";

        internal byte[] Encode(int requestId) => Ber.Seq((byte)Type, Ber.I(requestId), Ber.I(0), Ber.I(0), VbList.Encode());
        internal static Pdu Decode(BerReader r)
        {
            var b = r.Enter(out byte tag);
            if (tag == (byte)PduType.Trap) // RFC 1157 Trap-PDU
            {
                return new TrapPdu
                {
                    Enterprise = b.Read<Oid>(), AgentAddress = b.Read<IpAddress>(), Generic = (int)b.ReadInt(),
                    Specific = (int)b.ReadInt(), TimeStamp = b.Read<TimeTicks>(), VbList = VbList.Decode(b)
                };
            }
            if (tag < 0xA0 || tag > 0xA8) throw new InvalidDataException($"Not an SNMP PDU (tag 0x{tag:x2})");
            var p = new Pdu((PduType)tag) { RequestId = (int)b.ReadInt(), ErrorStatus = (int)b.ReadInt(), ErrorIndex = (int)b.ReadInt() };
            p.VbList = VbList.Decode(b);
            return p;
        }
    }

    // SNMPv1 Trap-PDU.
    public class TrapPdu : Pdu
    {
        internal TrapPdu() : base(PduType.Trap) { }
        public IpAddress AgentAddress { get; internal set; }
        internal Oid Enterprise;
        internal int Generic, Specific;
        internal TimeTicks TimeStamp;
    }
}
