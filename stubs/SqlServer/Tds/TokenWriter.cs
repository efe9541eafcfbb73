// Part of the SQL Server stand-in: writes the reply tokens (LOGINACK, ENVCHANGE, COLMETADATA, ROW,
// DONE/DONEPROC/DONEINPROC, RETURNSTATUS, RETURNVALUE, ERROR, INFO) of a TDS 7.4 server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SqlServer.Engine;

namespace SqlServer.Tds
{
    public sealed class TokenWriter
    {
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneInTransaction = 0x04, DoneCount = 0x10, DoneAttention = 0x20;
        public const ushort CommandSelect = 0xC1, CommandInsert = 0xC3, CommandExecute = 0xE0;
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;

        public TokenWriter()
        {
            _w = new BinaryWriter(_ms, Encoding.Unicode);
        }

        public bool IsEmpty => _ms.Length == 0;
        public byte[] ToArray() => _ms.ToArray();

        public void Raw(byte[] bytes) => _w.Write(bytes);

        private void BVarChar(string s)
        {
            s = s ?? "";
            _w.Write((byte)s.Length);
            _w.Write(Encoding.Unicode.GetBytes(s));
        }

        private void UsVarChar(string s)
        {
            s = s ?? "";
            _w.Write((ushort)s.Length);
            _w.Write(Encoding.Unicode.GetBytes(s));
        }

        private void Token(byte token, Action<BinaryWriter> body)
        {
            var inner = new MemoryStream();
            var bw = new BinaryWriter(inner);
            body(bw);
            _w.Write(token);
            _w.Write((ushort)inner.Length);
            _w.Write(inner.ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, w =>
            {
                w.Write(type);
                w.Write((byte)newValue.Length); w.Write(Encoding.Unicode.GetBytes(newValue));
                w.Write((byte)oldValue.Length); w.Write(Encoding.Unicode.GetBytes(oldValue));
            });
        }

        public void EnvChangeBinary(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, w =>
            {
                w.Write(type);
                w.Write((byte)newValue.Length); w.Write(newValue);
                w.Write((byte)oldValue.Length); w.Write(oldValue);
            });
        }

        public void LoginAck()
        {
            Token(0xAD, w =>
            {
                w.Write((byte)1);
                // The TDS version and product version are fixed, whatever the client asked for,
                // whereas SQL Server answers with the TDS version it agrees to use.
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                var name = "Microsoft SQL Server";
                w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
                w.Write(new byte[] { 12, 0, 0x07, 0xD0 });
            });
        }

        public void Message(bool error, int number, byte state, byte severity, string text, string procedure)
        {
            Token(error ? (byte)0xAA : (byte)0xAB, w =>
            {
                w.Write(number);
                w.Write(state);
                w.Write(severity);
                w.Write((ushort)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
                var server = Environment.MachineName;
                w.Write((byte)server.Length); w.Write(Encoding.Unicode.GetBytes(server));
                procedure = procedure ?? "";
                w.Write((byte)procedure.Length); w.Write(Encoding.Unicode.GetBytes(procedure));
                // The line number is always 1; SQL Server reports the line of the batch where the
                // message arose.
                w.Write(1);
            });
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write(command);
            _w.Write(count);
        }

        public void Done(ushort status, ushort command, long count) => Done(0xFD, status, command, count);
        public void DoneProc(ushort status, long count) => Done(0xFE, status, CommandExecute, count);
        public void DoneInProc(ushort status, ushort command, long count) => Done(0xFF, status, command, count);

        public void ReturnStatus(int value)
        {
            _w.Write((byte)0x79);
            _w.Write(value);
        }

        public void ReturnValue(ushort ordinal, string name, Type type, object value)
        {
            var t = ColumnType.For(type ?? value?.GetType() ?? typeof(string), new[] { value });
            _w.Write((byte)0xAC);
            _w.Write(ordinal);
            BVarChar("@" + name);
            _w.Write((byte)0x01);
            _w.Write(0u);
            _w.Write((ushort)0x0001);
            t.WriteTypeInfo(_w);
            t.WriteValue(_w, value);
        }

        public void ResultSet(ResultSet rs)
        {
            var types = new ColumnType[rs.Columns.Count];
            for (int c = 0; c < types.Length; c++)
            {
                int column = c;
                var values = rs.Rows.Select(r => r[column]).ToList();
                types[c] = ColumnType.For(rs.ColumnTypes[c] ?? values.FirstOrDefault(v => v != null)?.GetType(), values);
            }
            _w.Write((byte)0x81);
            _w.Write((ushort)types.Length);
            for (int c = 0; c < types.Length; c++)
            {
                // Every column gets the same user type and flags, and its type comes from the
                // values when none is given; SQL Server takes these from the column's definition.
                _w.Write(0u);
                _w.Write((ushort)0x0009);
                types[c].WriteTypeInfo(_w);
                BVarChar(rs.Columns[c]);
            }
            foreach (var row in rs.Rows)
            {
                _w.Write((byte)0xD1);
                for (int c = 0; c < types.Length; c++) types[c].WriteValue(_w, row[c]);
            }
        }
    }
}
