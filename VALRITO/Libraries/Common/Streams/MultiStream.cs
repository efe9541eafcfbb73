using System;
using System.IO;

namespace VALRITO.Libraries.Common.Streams
{
    /// <summary>
    /// A forward-only, read-only stream that joins parts loaded one at a time: ReadDataPart is
    /// called with 0, 1, 2, ... as each part is used up, and a null part ends the stream. Only the
    /// current part is held open.
    /// </summary>
    public abstract class MultiStream : Stream
    {
        private StreamReader currentPart;
        private int nextPartIndex;
        private bool ended;

        /// <summary>
        /// The part with the given index, or null when there is no such part.
        /// </summary>
        public abstract StreamReader ReadDataPart(int dataPartIndex);

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (!ended && count > 0)
            {
                if (currentPart == null)
                {
                    currentPart = ReadDataPart(nextPartIndex++);
                    if (currentPart == null)
                    {
                        ended = true;
                        break;
                    }
                }

                // The part's bytes are read from its base stream as they are, not decoded.
                int read = currentPart.BaseStream.Read(buffer, offset, count);
                if (read > 0)
                {
                    return read;
                }

                currentPart.Dispose();
                currentPart = null;
            }

            return 0;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && currentPart != null)
            {
                currentPart.Dispose();
                currentPart = null;
            }

            base.Dispose(disposing);
        }
    }
}
