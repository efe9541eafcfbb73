// Part of the SQL Server stand-in: reads the fields of a client message (LOGIN7, SQL batch, RPC
// parameters with their TYPE_INFO and values as System.Data.SqlClient writes them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SqlServer.Engine;

namespace SqlServer.Tds
{
    public sealed class TdsReader
    {
        /// <summary>
        /// Varchar, char and text parameters are decoded as ISO-8859-1 whatever collation they
        /// carry, whereas SQL Server uses the code page of the collation sent with them.
        /// </summary>
        private static readonly Encoding Ansi = Encoding.GetEncoding("iso-8859-1");
        private readonly byte[] _data;
        public int Position;

        public TdsReader(byte[] data, int position = 0)
        {
            _data = data;
            Position = position;
        }

        public bool AtEnd => Position >= _data.Length;
        public byte Peek() => _data[Position];

        public byte Byte() => _data[Position++];
        public ushort UShort() { var v = BitConverter.ToUInt16(_data, Position); Position += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(_data, Position); Position += 4; return v; }
        public uint UInt() { var v = BitConverter.ToUInt32(_data, Position); Position += 4; return v; }
        public long Long() { var v = BitConverter.ToInt64(_data, Position); Position += 8; return v; }
        public ulong ULong() { var v = BitConverter.ToUInt64(_data, Position); Position += 8; return v; }

        public byte[] Bytes(int count)
        {
            var b = new byte[count];
            Buffer.BlockCopy(_data, Position, b, 0, count);
            Position += count;
            return b;
        }

        public string Unicode(int chars)
        {
            var s = Encoding.Unicode.GetString(_data, Position, chars * 2);
            Position += chars * 2;
            return s;
        }

        public string BVarChar() => Unicode(Byte());
        public string UsVarChar() => Unicode(UShort());

        /// <summary>Skips the ALL_HEADERS block and returns the transaction descriptor it holds (0 when none).</summary>
        public long AllHeaders()
        {
            int start = Position;
            int total = Int();
            long descriptor = 0;
            while (Position < start + total)
            {
                int length = Int();
                int headerStart = Position - 4;
                ushort type = UShort();
                // Only the transaction descriptor header (type 2) is kept; query-notification and
                // trace-activity headers are stepped over, so they have no effect here as they
                // would on SQL Server.
                if (type == 2) descriptor = Long();
                Position = headerStart + length;
            }
            Position = start + total;
            return descriptor;
        }

        /// <summary>Reads one RPC parameter: name, status, TYPE_INFO and value.</summary>
        public Parameter Parameter()
        {
            var p = new Parameter { Name = BVarChar().TrimStart('@') };
            // Only the output bit of the status is read, so a parameter flagged to take its
            // default value (0x02) is read like any other, unlike SQL Server, which uses the
            // procedure's default for it.
            byte status = Byte();
            p.IsOutput = (status & 0x01) != 0;
            ReadTypedValue(p);
            return p;
        }

        private void ReadTypedValue(Parameter p)
        {
            byte type = Byte();
            switch (type)
            {
                case 0x1F: p.Value = null; p.ClrType = typeof(string); return; // NULLTYPE
                case 0x30: p.Value = Byte(); return;                           // INT1
                case 0x32: p.Value = Byte() != 0; return;                      // BIT
                case 0x34: p.Value = (short)UShort(); return;                  // INT2
                case 0x38: p.Value = Int(); return;                            // INT4
                case 0x7F: p.Value = Long(); return;                           // INT8
                case 0x3B: p.Value = (double)BitConverter.ToSingle(Bytes(4), 0); return;
                case 0x3E: p.Value = BitConverter.ToDouble(Bytes(8), 0); return;
                case 0x3D: p.Value = DateTimeValue(8); return;
                case 0x3A: p.Value = DateTimeValue(4); return;
                case 0x3C: p.Value = MoneyValue(8); return;
                case 0x7A: p.Value = MoneyValue(4); return;
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        byte max = Byte();
                        p.ClrType = ByteLenType(type, max);
                        byte len = Byte();
                        p.Value = len == 0 ? null : ByteLenValue(type, len);
                        return;
                    }
                case 0x6A: case 0x6C:
                    {
                        // The length and precision bytes are read and dropped; only the scale
                        // shapes the value.
                        Byte(); Byte(); byte scale = Byte();
                        p.ClrType = typeof(decimal);
                        byte len = Byte();
                        p.Value = len == 0 ? null : (object)DecimalValue(len, scale);
                        return;
                    }
                case 0x28:
                    {
                        p.ClrType = typeof(DateTime);
                        byte len = Byte();
                        p.Value = len == 0 ? null : (object)DateValue();
                        return;
                    }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        byte scale = Byte();
                        p.ClrType = type == 0x29 ? typeof(TimeSpan) : type == 0x2A ? typeof(DateTime) : typeof(DateTimeOffset);
                        byte len = Byte();
                        if (len == 0) { p.Value = null; return; }
                        int timeLen = type == 0x29 ? len : type == 0x2A ? len - 3 : len - 5;
                        var time = TimeValue(timeLen, scale);
                        if (type == 0x29) { p.Value = time; return; }
                        var date = DateValue() + time;
                        if (type == 0x2A) { p.Value = date; return; }
                        short offset = (short)UShort();
                        p.Value = new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Unspecified).AddMinutes(offset), TimeSpan.FromMinutes(offset));
                        return;
                    }
                case 0xA5: case 0xAD:
                    {
                        ushort max = UShort();
                        p.ClrType = typeof(byte[]);
                        p.Value = max == 0xFFFF ? Plp() : UShortLenBytes();
                        return;
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    {
                        ushort max = UShort();
                        Bytes(5);
                        p.ClrType = typeof(string);
                        var raw = max == 0xFFFF ? Plp() : UShortLenBytes();
                        p.Value = raw == null ? null : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Ansi).GetString(raw);
                        return;
                    }
                case 0x23: case 0x63: case 0x22:
                    {
                        Int();
                        if (type != 0x22) Bytes(5);
                        p.ClrType = type == 0x22 ? typeof(byte[]) : typeof(string);
                        int len = Int();
                        if (len < 0) { p.Value = null; return; }
                        var raw = Bytes(len);
                        p.Value = type == 0x22 ? (object)raw : (type == 0x63 ? Encoding.Unicode : Ansi).GetString(raw);
                        return;
                    }
                case 0xF1:
                    {
                        // An xml parameter's schema collection names are read and dropped, so no
                        // schema is checked against its value as SQL Server would.
                        if (Byte() != 0) { BVarChar(); BVarChar(); UsVarChar(); }
                        p.ClrType = typeof(string);
                        var raw = Plp();
                        p.Value = raw == null ? null : Encoding.Unicode.GetString(raw);
                        return;
                    }
                case 0x62:
                    {
                        Int();
                        int len = Int();
                        p.ClrType = typeof(object);
                        if (len == 0) { p.Value = null; return; }
                        int end = Position + len;
                        byte baseType = Byte();
                        byte propBytes = Byte();
                        if (baseType == 0xF3) throw new SqlErrorException(206, "Operand type clash: a table (0xF3) sent as sql_variant for parameter '@" + p.Name + "'; a table-valued parameter must be sent as SqlDbType.Structured.");
                        var props = Bytes(propBytes);
                        var data = Bytes(end - Position);
                        p.Value = VariantValue(baseType, props, data);
                        return;
                    }
                case 0xF3:
                    p.ClrType = typeof(TableValue);
                    p.Value = TableValue();
                    return;
                default:
                    throw new InvalidDataException("TDS type 0x" + type.ToString("X2") + " is not read by the SQL Server stand-in: " + BitConverter.ToString(_data, Position - 1, Math.Min(64, _data.Length - Position + 1)));
            }
        }

        /// <summary>A sql_variant's value: its base type with its properties, then the bare data.</summary>
        private static object VariantValue(byte baseType, byte[] props, byte[] data)
        {
            switch (baseType)
            {
                case 0x30: return data[0];
                case 0x32: return data[0] != 0;
                case 0x34: return BitConverter.ToInt16(data, 0);
                case 0x38: return BitConverter.ToInt32(data, 0);
                case 0x7F: return BitConverter.ToInt64(data, 0);
                case 0x3E: return BitConverter.ToDouble(data, 0);
                case 0x3B: return (double)BitConverter.ToSingle(data, 0);
                case 0x24: return new Guid(data);
                case 0xE7: case 0xEF: return Encoding.Unicode.GetString(data);
                case 0xA7: case 0xAF: return Ansi.GetString(data);
                // A sql_variant of any other base type (decimal, money, datetime and the like)
                // comes back as its raw bytes, whereas SQL Server decodes it.
                default: return data;
            }
        }

        private TableValue TableValue()
        {
            var t = new TableValue();
            // The table-valued parameter's database name is read and dropped; only its schema and
            // type name are kept.
            BVarChar(); t.Schema = BVarChar(); t.TypeName = BVarChar();
            ushort count = UShort();
            var columnTypes = new List<Parameter>();
            if (count != 0xFFFF)
            {
                for (int i = 0; i < count; i++)
                {
                    // Each column's user type and flags are read and dropped; only its TYPE_INFO
                    // and name are used.
                    UInt(); UShort();
                    // The column's TYPE_INFO is read by reading a NULL-less value later; keep its position.
                    var column = new Parameter { Name = "" };
                    column.TypeStart = Position;
                    SkipTypeInfo();
                    column.Name = BVarChar();
                    columnTypes.Add(column);
                    t.Columns.Add(column.Name);
                }
            }
            // Optional TVP_ORDER_UNIQUE (0x10) and TVP_COLUMN_ORDERING (0x11) tokens, then TVP_END (0x00).
            while (true)
            {
                byte token = Byte();
                if (token == 0x00) break;
                ushort n = UShort();
                // Ordering and uniqueness hints are skipped, so rows keep the order they arrive
                // in.
                Position += token == 0x10 ? n * 3 : n * 2;
            }
            while (Byte() == 0x01)
            {
                var row = new object[columnTypes.Count];
                for (int i = 0; i < row.Length; i++)
                {
                    int back = Position;
                    var typed = new TdsReader(_data, columnTypes[i].TypeStart);
                    var cell = new Parameter();
                    typed.ReadTypeThenValueAt(cell, back, out int end);
                    row[i] = cell.Value;
                    Position = end;
                }
                t.Rows.Add(row);
            }
            return t;
        }

        /// <summary>Reads TYPE_INFO here and the value at valuePosition (TVP rows keep them apart).</summary>
        private void ReadTypeThenValueAt(Parameter cell, int valuePosition, out int end)
        {
            // Build a small buffer: type info followed by the value, then read it as one.
            int typeStart = Position;
            SkipTypeInfo();
            int typeLength = Position - typeStart;
            var merged = new byte[typeLength + (_data.Length - valuePosition)];
            Buffer.BlockCopy(_data, typeStart, merged, 0, typeLength);
            Buffer.BlockCopy(_data, valuePosition, merged, typeLength, _data.Length - valuePosition);
            var r = new TdsReader(merged);
            r.ReadTypedValue(cell);
            end = valuePosition + (r.Position - typeLength);
        }

        private void SkipTypeInfo()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: Byte(); break;
                case 0x6A: case 0x6C: Byte(); Byte(); Byte(); break;
                case 0x29: case 0x2A: case 0x2B: Byte(); break;
                case 0xA5: case 0xAD: UShort(); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: UShort(); Bytes(5); break;
                case 0x23: case 0x63: Int(); Bytes(5); break;
                case 0x22: Int(); break;
                case 0xF1: if (Byte() != 0) { BVarChar(); BVarChar(); UsVarChar(); } break;
            }
        }

        private static Type ByteLenType(byte type, byte max)
        {
            switch (type)
            {
                case 0x26: return max == 1 ? typeof(byte) : max == 2 ? typeof(short) : max == 4 ? typeof(int) : typeof(long);
                case 0x68: return typeof(bool);
                case 0x6D: return typeof(double);
                case 0x6E: return typeof(decimal);
                case 0x6F: return typeof(DateTime);
                default: return typeof(Guid);
            }
        }

        private object ByteLenValue(byte type, byte len)
        {
            switch (type)
            {
                case 0x26:
                    switch (len)
                    {
                        case 1: return Byte();
                        case 2: return (short)UShort();
                        case 4: return Int();
                        default: return Long();
                    }
                case 0x68: return Byte() != 0;
                case 0x6D: return len == 4 ? (double)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                case 0x6E: return MoneyValue(len);
                case 0x6F: return DateTimeValue(len);
                default: return new Guid(Bytes(16));
            }
        }

        private decimal MoneyValue(int len)
        {
            if (len == 4) return Int() / 10000m;
            long high = Int();
            long low = UInt();
            return ((high << 32) | low) / 10000m;
        }

        private DateTime DateTimeValue(int len)
        {
            if (len == 4)
            {
                int days = UShort();
                int minutes = UShort();
                return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
            }
            int d = Int();
            uint ticks = UInt();
            return new DateTime(1900, 1, 1).AddDays(d).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
        }

        private decimal DecimalValue(int len, byte scale)
        {
            bool positive = Byte() == 1;
            var bytes = Bytes(len - 1);
            var full = new byte[16];
            Buffer.BlockCopy(bytes, 0, full, 0, Math.Min(16, bytes.Length));
            return new decimal(BitConverter.ToInt32(full, 0), BitConverter.ToInt32(full, 4), BitConverter.ToInt32(full, 8), !positive, scale);
        }

        private DateTime DateValue()
        {
            int days = _data[Position] | (_data[Position + 1] << 8) | (_data[Position + 2] << 16);
            Position += 3;
            return new DateTime(1, 1, 1).AddDays(days);
        }

        private TimeSpan TimeValue(int len, byte scale)
        {
            long units = 0;
            for (int i = 0; i < len; i++) units |= (long)_data[Position + i] << (8 * i);
            Position += len;
            for (int i = scale; i < 7; i++) units *= 10;
            return TimeSpan.FromTicks(units);
        }

        private byte[] UShortLenBytes()
        {
            ushort len = UShort();
            return len == 0xFFFF ? null : Bytes(len);
        }

        private byte[] Plp()
        {
            ulong total = ULong();
            if (total == 0xFFFFFFFFFFFFFFFF) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0) break;
                ms.Write(_data, Position, chunk);
                Position += chunk;
            }
            return ms.ToArray();
        }
    }
}
