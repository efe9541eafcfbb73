// Stand-in for DtaSpy.BizTalkContextWriter (the DtaSpy library is not served by any registry).
// Own format, read back by BizTalkContextReader: [int32 count], then per property its name and
// namespace (each a flag byte, 1 = present, and the string) and its value as a TypeCode byte
// followed by the value (nothing for a null value).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DtaSpy
{
    public class BizTalkContextWriter : IDisposable
    {
        private readonly BinaryWriter writer;

        /// <summary>
        /// The underlying stream stays open when the writer is disposed.
        /// </summary>
        public BizTalkContextWriter(Stream stream)
        {
            this.writer = new BinaryWriter(stream, Encoding.UTF8, true);
        }

        public void WriteContext(IEnumerable<BizTalkContextProperty> properties)
        {
            var list = properties.ToList();
            this.writer.Write(list.Count);
            foreach (var property in list)
            {
                this.WriteString(property.Name);
                this.WriteString(property.Namespace);
                this.WriteValue(property.Value);
            }
            this.writer.Flush();
        }

        public void Dispose()
        {
            this.writer.Dispose();
        }

        private void WriteString(string value)
        {
            this.writer.Write(value != null);
            if (value != null) this.writer.Write(value);
        }

        private void WriteValue(object value)
        {
            var code = Convert.GetTypeCode(value);
            if (code == TypeCode.Object) throw new NotSupportedException("Context value type not supported: " + value.GetType());

            this.writer.Write((byte)code);
            switch (code)
            {
                case TypeCode.Boolean: this.writer.Write((bool)value); break;
                case TypeCode.Char: this.writer.Write((char)value); break;
                case TypeCode.SByte: this.writer.Write((sbyte)value); break;
                case TypeCode.Byte: this.writer.Write((byte)value); break;
                case TypeCode.Int16: this.writer.Write((short)value); break;
                case TypeCode.UInt16: this.writer.Write((ushort)value); break;
                case TypeCode.Int32: this.writer.Write((int)value); break;
                case TypeCode.UInt32: this.writer.Write((uint)value); break;
                case TypeCode.Int64: this.writer.Write((long)value); break;
                case TypeCode.UInt64: this.writer.Write((ulong)value); break;
                case TypeCode.Single: this.writer.Write((float)value); break;
                case TypeCode.Double: this.writer.Write((double)value); break;
                case TypeCode.Decimal: this.writer.Write((decimal)value); break;
                case TypeCode.DateTime: this.writer.Write(((DateTime)value).ToBinary()); break;
                case TypeCode.String: this.writer.Write((string)value); break;
            }
        }
    }
}
