// Stand-in for Lextm.SharpSnmpLib (not served): the SNMP data types part 028 reads, with their BER
// encoding (ITU-T X.690) as SNMP uses it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3
    }

    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        TrapV1Pdu = 0xA4,
        TrapV2Pdu = 0xA7,
        ReportPdu = 0xA8
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
        byte[] ToBytes();
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(string content) : this(Encoding.UTF8.GetBytes(content ?? string.Empty)) { }

        public OctetString(byte[] raw)
        {
            _raw = raw ?? new byte[0];
            Encoding = Encoding.UTF8;
        }

        public Encoding Encoding { get; set; }
        public SnmpType TypeCode => SnmpType.OctetString;
        public byte[] GetRaw() => _raw;
        public byte[] ToBytes() => Ber.Tlv(0x04, _raw);
        public string ToString(Encoding encoding) => (encoding ?? Encoding.UTF8).GetString(_raw);
        public override string ToString() => ToString(Encoding);
        public static readonly OctetString Empty = new OctetString(new byte[0]);
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;
        public Integer32(int value) { _value = value; }
        public SnmpType TypeCode => SnmpType.Integer32;
        public int ToInt32() => _value;
        public byte[] ToBytes() => Ber.Tlv(0x02, Ber.Integer(_value));
        public override string ToString() => _value.ToString();
    }

    /// <summary>Counter32, Gauge32 and TimeTicks: unsigned 32-bit values under their own tags.</summary>
    public class Unsigned32Data : ISnmpData
    {
        private readonly uint _value;
        private readonly SnmpType _type;
        public Unsigned32Data(SnmpType type, uint value) { _type = type; _value = value; }
        public SnmpType TypeCode => _type;
        public uint ToUInt32() => _value;
        public byte[] ToBytes() => Ber.Tlv((byte)_type, Ber.Integer(_value));
        public override string ToString() => _value.ToString();
    }

    public sealed class Gauge32 : Unsigned32Data
    {
        public Gauge32(uint value) : base(SnmpType.Gauge32, value) { }
    }

    /// <summary>Any other value (NULL, exceptions, addresses, 64-bit counters) kept as its tag and content.</summary>
    public sealed class RawData : ISnmpData
    {
        private readonly byte[] _content;
        public RawData(SnmpType type, byte[] content) { TypeCode = type; _content = content; }
        public SnmpType TypeCode { get; }
        public byte[] ToBytes() => Ber.Tlv((byte)TypeCode, _content);
        /// <summary>
        /// For a Counter64 this prints the content bytes in hex, so a value of 256 prints as 01-00,
        /// whereas the library's Counter64 prints the number in decimal.
        /// </summary>
        public override string ToString() => TypeCode == SnmpType.IPAddress && _content.Length == 4 ? string.Join(".", _content) : BitConverter.ToString(_content);
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        private readonly uint[] _ids;

        public ObjectIdentifier(string text)
        {
            _ids = text.Trim('.').Split('.').Select(uint.Parse).ToArray();
        }

        public ObjectIdentifier(uint[] ids) { _ids = ids; }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;
        public uint[] ToNumerical() => _ids;

        public byte[] ToBytes()
        {
            var content = new List<byte> { (byte)(_ids[0] * 40 + (_ids.Length > 1 ? _ids[1] : 0)) };
            foreach (var id in _ids.Skip(2))
            {
                var sub = new Stack<byte>();
                var v = id;
                sub.Push((byte)(v & 0x7F));
                while ((v >>= 7) > 0)
                    sub.Push((byte)(0x80 | (v & 0x7F)));
                content.AddRange(sub);
            }
            return Ber.Tlv(0x06, content.ToArray());
        }

        internal static ObjectIdentifier Decode(byte[] content)
        {
            var ids = new List<uint> { (uint)(content[0] / 40), (uint)(content[0] % 40) };
            uint v = 0;
            for (int i = 1; i < content.Length; i++)
            {
                v = (v << 7) | (uint)(content[i] & 0x7F);
                if ((content[i] & 0x80) == 0)
                {
                    ids.Add(v);
                    v = 0;
                }
            }
            return new ObjectIdentifier(ids.ToArray());
        }

        public override string ToString() => string.Join(".", _ids);
        public override bool Equals(object obj) => obj is ObjectIdentifier o && o.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(ObjectIdentifier left, ObjectIdentifier right) => Equals(left, right);
        public static bool operator !=(ObjectIdentifier left, ObjectIdentifier right) => !Equals(left, right);
    }

    public sealed class Variable
    {
        /// <summary>
        /// The unbound value here is a RawData tagged Null, not the library's Null class, so a type
        /// test such as Data is Null fails here even though TypeCode still reads SnmpType.Null.
        /// </summary>
        public Variable(ObjectIdentifier id) : this(id, new RawData(SnmpType.Null, new byte[0])) { }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }

        internal byte[] ToBytes() => Ber.Sequence(Id.ToBytes(), Data.ToBytes());
    }

    /// <summary>BER tag-length-value writing and reading.</summary>
    public static class Ber
    {
        public static byte[] Tlv(byte tag, byte[] content)
        {
            var ms = new MemoryStream();
            ms.WriteByte(tag);
            if (content.Length < 0x80)
                ms.WriteByte((byte)content.Length);
            else
            {
                var len = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                ms.WriteByte((byte)(0x80 | len.Length));
                ms.Write(len, 0, len.Length);
            }
            ms.Write(content, 0, content.Length);
            return ms.ToArray();
        }

        public static byte[] Sequence(params byte[][] items) => Tlv(0x30, items.SelectMany(i => i).ToArray());

        public static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            } while (value != 0 && value != -1);
            if (value == 0 && (bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            if (value == -1 && (bytes[0] & 0x80) == 0) bytes.Insert(0, 0xFF);
            return bytes.ToArray();
        }

        /// <summary>Reads one element at offset: its tag and content; offset moves past it.</summary>
        public static byte[] Read(byte[] buffer, ref int offset, out byte tag)
        {
            tag = buffer[offset++];
            int length = buffer[offset++];
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | buffer[offset++];
            }
            var content = new byte[length];
            Array.Copy(buffer, offset, content, 0, length);
            offset += length;
            return content;
        }

        /// <summary>The elements of a constructed value's content.</summary>
        public static List<Tuple<byte, byte[]>> Items(byte[] content)
        {
            var items = new List<Tuple<byte, byte[]>>();
            int offset = 0;
            while (offset < content.Length)
            {
                var c = Read(content, ref offset, out byte tag);
                items.Add(Tuple.Create(tag, c));
            }
            return items;
        }

        public static long ToInteger(byte[] content)
        {
            long v = (content.Length > 0 && (content[0] & 0x80) != 0) ? -1 : 0;
            foreach (var b in content)
                v = (v << 8) | b;
            return v;
        }

        public static ISnmpData ToData(byte tag, byte[] content)
        {
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32: return new Integer32((int)ToInteger(content));
                case SnmpType.OctetString: return new OctetString(content);
                case SnmpType.ObjectIdentifier: return ObjectIdentifier.Decode(content);
                case SnmpType.Gauge32: return new Gauge32((uint)ToInteger(content));
                case SnmpType.Counter32:
                // Counter32 and TimeTicks come back here as the plain Unsigned32Data, while the
                // library gives each its own class, so code that tests or casts to those types
                // will not match; compare TypeCode instead.
                case SnmpType.TimeTicks: return new Unsigned32Data((SnmpType)tag, (uint)ToInteger(content));
                // IP addresses, Counter64 values and the NoSuchObject, NoSuchInstance and
                // EndOfMibView exceptions stay RawData in this stub, while the library gives each
                // its own class; only TypeCode and ToString tell them apart here.
                default: return new RawData((SnmpType)tag, content);
            }
        }
    }
}
