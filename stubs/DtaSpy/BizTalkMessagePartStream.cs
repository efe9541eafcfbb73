// Stand-in for DtaSpy.BizTalkMessagePartStream (the DtaSpy library is not served by any registry).
// Own format, written from its callers: a stored message part is a run of blocks, each
// [int32 uncompressed length][int32 compressed length][deflate data]. Write mode packs what is
// written into blocks (the last one when flushed or disposed); Read mode unpacks them in turn.
using System;
using System.IO;
using System.IO.Compression;

namespace DtaSpy
{
    public class BizTalkMessagePartStream : Stream
    {
        private const int BlockSize = 0x10000;

        private readonly Stream innerStream;
        private readonly StreamMode mode;
        private readonly MemoryStream pending = new MemoryStream();
        private byte[] block = new byte[0];
        private int blockPosition;
        private long written;

        public BizTalkMessagePartStream(Stream stream, StreamMode mode)
        {
            this.innerStream = stream ?? throw new ArgumentNullException("stream");
            this.mode = mode;
        }

        /// <summary>
        /// The length of the unpacked part: in Read mode the sum of the block headers (the
        /// underlying stream must be seekable), in Write mode what has been written so far.
        /// </summary>
        public long UncompressedLength
        {
            get
            {
                if (this.mode == StreamMode.Write)
                {
                    return this.written;
                }

                long start = this.innerStream.Position, total = 0;
                var reader = new BinaryReader(this.innerStream);
                this.innerStream.Position = 0;
                while (this.innerStream.Length - this.innerStream.Position >= 8)
                {
                    total += reader.ReadInt32();
                    this.innerStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
                }
                this.innerStream.Position = start;
                return total;
            }
        }

        public override bool CanRead { get { return this.mode == StreamMode.Read; } }
        public override bool CanWrite { get { return this.mode == StreamMode.Write; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!this.CanRead) throw new NotSupportedException();

            while (this.blockPosition == this.block.Length)
            {
                if (!this.ReadBlock()) return 0;
            }

            int n = Math.Min(count, this.block.Length - this.blockPosition);
            Buffer.BlockCopy(this.block, this.blockPosition, buffer, offset, n);
            this.blockPosition += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!this.CanWrite) throw new NotSupportedException();

            while (count > 0)
            {
                int n = Math.Min(count, BlockSize - (int)this.pending.Length);
                this.pending.Write(buffer, offset, n);
                offset += n;
                count -= n;
                this.written += n;
                if (this.pending.Length == BlockSize) this.Flush();
            }
        }

        /// <summary>
        /// In Write mode, packs what is buffered into a block on the underlying stream.
        /// </summary>
        public override void Flush()
        {
            if (this.mode != StreamMode.Write || this.pending.Length == 0) return;

            var packed = new MemoryStream();
            using (var deflate = new DeflateStream(packed, CompressionMode.Compress, true))
            {
                this.pending.WriteTo(deflate);
            }
            var writer = new BinaryWriter(this.innerStream);
            writer.Write((int)this.pending.Length);
            writer.Write((int)packed.Length);
            packed.WriteTo(this.innerStream);
            this.innerStream.Flush();
            this.pending.SetLength(0);
        }

        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        /// <summary>
        /// Writes the last block; the underlying stream is left open for its owner.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) this.Flush();
            base.Dispose(disposing);
        }

        private bool ReadBlock()
        {
            var reader = new BinaryReader(this.innerStream);
            var header = reader.ReadBytes(8);
            if (header.Length == 0) return false;
            if (header.Length < 8) throw new InvalidDataException("Truncated message part block header.");

            int length = BitConverter.ToInt32(header, 0), packedLength = BitConverter.ToInt32(header, 4);
            var packed = reader.ReadBytes(packedLength);
            if (packed.Length < packedLength) throw new InvalidDataException("Truncated message part block.");

            this.block = new byte[length];
            using (var deflate = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < length && (n = deflate.Read(this.block, read, length - read)) > 0) read += n;
                if (read < length) throw new InvalidDataException("Message part block is shorter than its header says.");
            }
            this.blockPosition = 0;
            return true;
        }
    }
}
