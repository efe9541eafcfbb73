// Stand-in for DtaSpy.BizTalkContextReader (the DtaSpy library is not served by any registry).
// Reads the context format that BizTalkContextWriter writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DtaSpy
{
    public class BizTalkContextReader : IDisposable
    {
        private readonly BinaryReader reader;

        /// <summary>
        /// The underlying stream stays open when the reader is disposed.
        /// </summary>
        public BizTalkContextReader(Stream stream)
        {
            this.reader = new BinaryReader(stream, Encoding.UTF8, true);
        }

        public IEnumerable<BizTalkContextProperty> ReadContext()
        {
            int count = this.reader.ReadInt32();
            var properties = new List<BizTalkContextProperty>(count);
            for (int i = 0; i < count; i++)
            {
                properties.Add(new BizTalkContextProperty { Name = this.ReadString(), Namespace = this.ReadString(), Value = this.ReadValue() });
            }
            return properties;
        }

        public void Dispose()
        {
            this.reader.Dispose();
        }

        private string ReadString()
        {
            return this.reader.ReadBoolean() ? this.reader.ReadString() : null;
        }

        private object ReadValue()
        {
            var code = (TypeCode)this.reader.ReadByte();
            switch (code)
            {
                case TypeCode.Empty:
                case TypeCode.DBNull: return null;
                case TypeCode.Boolean: return this.reader.ReadBoolean();
                case TypeCode.Char: return this.reader.ReadChar();
                case TypeCode.SByte: return this.reader.ReadSByte();
                case TypeCode.Byte: return this.reader.ReadByte();
                case TypeCode.Int16: return this.reader.ReadInt16();
                case TypeCode.UInt16: return this.reader.ReadUInt16();
                case TypeCode.Int32: return this.reader.ReadInt32();
                case TypeCode.UInt32: return this.reader.ReadUInt32();
                case TypeCode.Int64: return this.reader.ReadInt64();
                case TypeCode.UInt64: return this.reader.ReadUInt64();
                case TypeCode.Single: return this.reader.ReadSingle();
                case TypeCode.Double: return this.reader.ReadDouble();
                case TypeCode.Decimal: return this.reader.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(this.reader.ReadInt64());
                case TypeCode.String: return this.reader.ReadString();
                default: throw new InvalidDataException("Unknown context value type code " + (int)code + ".");
            }
        }
    }
}
