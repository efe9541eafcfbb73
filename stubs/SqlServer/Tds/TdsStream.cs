// Part of the SQL Server stand-in: reads TDS messages (packets joined up to the end-of-message
// flag) from a client and writes replies cut into packets.
using System;
using System.IO;

namespace SqlServer.Tds
{
    public sealed class TdsMessage
    {
        public byte Type;
        /// <summary>Status of the first packet: 0x08 / 0x10 ask for a connection reset.</summary>
        public byte Status;
        public byte[] Payload;

        public bool ResetConnection => (Status & 0x18) != 0;
    }

    public sealed class TdsStream
    {
        public const byte Reply = 0x04;
        /// <summary>
        /// Replies are always cut at 4096 bytes, the size the login reports; SQL Server uses the
        /// size negotiated with the client.
        /// </summary>
        private const int PacketSize = 4096;
        private readonly Stream _stream;
        private byte _packetId;

        public TdsStream(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>Null when the client closed the connection.</summary>
        public TdsMessage Read()
        {
            var header = new byte[8];
            var body = new MemoryStream();
            TdsMessage message = null;
            while (true)
            {
                if (!ReadExactly(header, 8)) return null;
                int length = (header[2] << 8) | header[3];
                var data = new byte[length - 8];
                if (!ReadExactly(data, data.Length)) return null;
                if (message == null) message = new TdsMessage { Type = header[0], Status = header[1] };
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            message.Payload = body.ToArray();
            return message;
        }

        public void Write(byte type, byte[] payload)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size >= payload.Length;
                var packet = new byte[size + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                // Bytes 4 and 5, the SPID, stay zero; SQL Server puts the session's SPID there.
                packet[6] = ++_packetId;
                Buffer.BlockCopy(payload, offset, packet, 8, size);
                _stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < payload.Length);
            _stream.Flush();
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }
    }
}
