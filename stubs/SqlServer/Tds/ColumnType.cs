// Part of the SQL Server stand-in: the TDS type a result column or output value is sent as,
// chosen from the CLR type of its values, and the writing of those values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServer.Tds
{
    public sealed class ColumnType
    {
        private enum Kind { Int, Bit, Float, Decimal, Guid, DateTime2, DateTimeOffset, Time, NVarChar, NVarCharMax, VarBinaryMax }

        private Kind _kind;
        private byte _size;
        private byte _scale;

        public static ColumnType For(Type type, IEnumerable<object> values)
        {
            type = Nullable.GetUnderlyingType(type ?? typeof(string)) ?? type ?? typeof(string);
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            var t = new ColumnType();
            if (type == typeof(bool)) t._kind = Kind.Bit;
            else if (type == typeof(byte)) { t._kind = Kind.Int; t._size = 1; }
            else if (type == typeof(short)) { t._kind = Kind.Int; t._size = 2; }
            else if (type == typeof(int)) { t._kind = Kind.Int; t._size = 4; }
            else if (type == typeof(long)) { t._kind = Kind.Int; t._size = 8; }
            else if (type == typeof(float) || type == typeof(double)) t._kind = Kind.Float;
            else if (type == typeof(decimal))
            {
                t._kind = Kind.Decimal;
                t._scale = (byte)values.Where(v => v != null).Select(v => (decimal.GetBits(Convert.ToDecimal(v))[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
            }
            else if (type == typeof(Guid)) t._kind = Kind.Guid;
            else if (type == typeof(DateTime)) t._kind = Kind.DateTime2;
            else if (type == typeof(DateTimeOffset)) t._kind = Kind.DateTimeOffset;
            else if (type == typeof(TimeSpan)) t._kind = Kind.Time;
            else if (type == typeof(byte[])) t._kind = Kind.VarBinaryMax;
            else
            {
                bool large = values.Any(v => v != null && Convert.ToString(v).Length > 4000);
                t._kind = large ? Kind.NVarCharMax : Kind.NVarChar;
            }
            // A column whose values are wider than its first value's type (an int column holding a long).
            if (t._kind == Kind.Int && values.Any(v => v is long)) t._size = 8;
            return t;
        }

        public void WriteTypeInfo(BinaryWriter w)
        {
            switch (_kind)
            {
                case Kind.Int: w.Write((byte)0x26); w.Write(_size); break;
                case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                // Real and float values both go out as an 8-byte float, whereas SQL Server sends a
                // real column as 4 bytes.
                case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                // Every decimal column is announced as precision 38 and length 17, with the
                // largest scale found among its values, whereas SQL Server announces the column's
                // declared precision and scale.
                case Kind.Decimal: w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write(_scale); break;
                case Kind.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
                // Datetime2, datetimeoffset and time columns are always announced with scale 7,
                // whereas SQL Server sends the column's declared scale.
                case Kind.DateTime2: w.Write((byte)0x2A); w.Write((byte)7); break;
                case Kind.DateTimeOffset: w.Write((byte)0x2B); w.Write((byte)7); break;
                case Kind.Time: w.Write((byte)0x29); w.Write((byte)7); break;
                // Every nvarchar column is announced at 8000 bytes whatever its values, and text
                // longer than 4000 characters goes as nvarchar(max), whereas SQL Server sends the
                // column's declared width.
                case Kind.NVarChar: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(TokenWriter.Collation); break;
                case Kind.NVarCharMax: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(TokenWriter.Collation); break;
                case Kind.VarBinaryMax: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
            }
        }

        public void WriteValue(BinaryWriter w, object value)
        {
            if (value is DBNull) value = null;
            switch (_kind)
            {
                case Kind.Int:
                    if (value == null) { w.Write((byte)0); return; }
                    w.Write(_size);
                    long l = Convert.ToInt64(value);
                    if (_size == 1) w.Write((byte)l);
                    else if (_size == 2) w.Write((short)l);
                    else if (_size == 4) w.Write((int)l);
                    else w.Write(l);
                    return;
                case Kind.Bit:
                    if (value == null) { w.Write((byte)0); return; }
                    w.Write((byte)1); w.Write((byte)(ToBool(value) ? 1 : 0));
                    return;
                case Kind.Float:
                    if (value == null) { w.Write((byte)0); return; }
                    w.Write((byte)8); w.Write(Convert.ToDouble(value));
                    return;
                case Kind.Decimal:
                    {
                        if (value == null) { w.Write((byte)0); return; }
                        decimal d = Convert.ToDecimal(value);
                        // Bring the value to the column's scale, then write sign and 128-bit magnitude.
                        decimal scaled = Math.Abs(d);
                        int scale = (decimal.GetBits(scaled)[3] >> 16) & 0xFF;
                        for (int i = scale; i < _scale; i++) scaled *= 10m;
                        scaled = decimal.Truncate(scaled);
                        var bits = decimal.GetBits(scaled);
                        w.Write((byte)17);
                        w.Write((byte)(d < 0 ? 0 : 1));
                        w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                        return;
                    }
                case Kind.Guid:
                    if (value == null) { w.Write((byte)0); return; }
                    w.Write((byte)16); w.Write((value is Guid g ? g : Guid.Parse(value.ToString())).ToByteArray());
                    return;
                case Kind.DateTime2:
                    {
                        if (value == null) { w.Write((byte)0); return; }
                        var dt = value is DateTimeOffset o ? o.DateTime : Convert.ToDateTime(value);
                        w.Write((byte)8);
                        WriteTime(w, dt.TimeOfDay.Ticks);
                        WriteDate(w, dt);
                        return;
                    }
                case Kind.DateTimeOffset:
                    {
                        if (value == null) { w.Write((byte)0); return; }
                        var dto = value is DateTimeOffset o ? o : new DateTimeOffset(DateTime.SpecifyKind(Convert.ToDateTime(value), DateTimeKind.Utc));
                        var utc = dto.UtcDateTime;
                        w.Write((byte)10);
                        WriteTime(w, utc.TimeOfDay.Ticks);
                        WriteDate(w, utc);
                        w.Write((short)dto.Offset.TotalMinutes);
                        return;
                    }
                case Kind.Time:
                    if (value == null) { w.Write((byte)0); return; }
                    w.Write((byte)5); WriteTime(w, ((TimeSpan)value).Ticks);
                    return;
                case Kind.NVarChar:
                    {
                        if (value == null) { w.Write((ushort)0xFFFF); return; }
                        var bytes = Encoding.Unicode.GetBytes(ToText(value));
                        w.Write((ushort)bytes.Length); w.Write(bytes);
                        return;
                    }
                case Kind.NVarCharMax:
                    WritePlp(w, value == null ? null : Encoding.Unicode.GetBytes(ToText(value)));
                    return;
                case Kind.VarBinaryMax:
                    WritePlp(w, value == null ? null : value as byte[] ?? Encoding.UTF8.GetBytes(value.ToString()));
                    return;
            }
        }

        private static string ToText(object value)
        {
            if (value is bool b) return b ? "1" : "0";
            if (value is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            if (value is IFormattable f) return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private static bool ToBool(object value)
        {
            if (value is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToBoolean(value);
        }

        private static void WriteTime(BinaryWriter w, long ticks)
        {
            for (int i = 0; i < 5; i++) w.Write((byte)(ticks >> (8 * i)));
        }

        private static void WriteDate(BinaryWriter w, DateTime dt)
        {
            int days = (int)(dt.Date - DateTime.MinValue).TotalDays;
            w.Write((byte)days); w.Write((byte)(days >> 8)); w.Write((byte)(days >> 16));
        }

        private static void WritePlp(BinaryWriter w, byte[] bytes)
        {
            if (bytes == null) { w.Write(0xFFFFFFFFFFFFFFFFUL); return; }
            w.Write((ulong)bytes.Length);
            if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
            w.Write(0);
        }
    }
}
