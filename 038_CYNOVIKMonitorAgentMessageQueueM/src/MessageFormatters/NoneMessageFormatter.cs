/*
 * Turns a message body to and from text with one encoding. Write and Clone are virtual, so
 * JsonMessageFormatter reuses the encoding and changes only what text is written.
 */
using System.IO;
using System.Messaging;
using System.Text;

namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.MessageFormatters
{
    /// <summary>
    /// Reads and writes a message body as plain text in the encoding given (UTF-8 when none).
    /// </summary>
    public class NoneMessageFormatter : IMessageFormatter
    {
        private readonly Encoding _encoding;

        protected Encoding Encoding => _encoding;

        public NoneMessageFormatter(Encoding encoding)
        {
            _encoding = encoding ?? Encoding.UTF8;
        }

        public bool CanRead(Message message)
        {
            return message.BodyStream != null;
        }

        public object Read(Message message)
        {
            // Rewinds the stream, so a body already read can be read again.
            message.BodyStream.Position = 0;
            // Byte order marks are not used to pick the encoding, and the last argument leaves the
            // message's BodyStream open after the reader is disposed.
            using (var reader = new StreamReader(message.BodyStream, _encoding, false, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        public virtual void Write(Message message, object obj)
        {
            // A null object gives an empty body.
            message.BodyStream = new MemoryStream(_encoding.GetBytes(obj?.ToString() ?? string.Empty));
        }

        public virtual object Clone()
        {
            return new NoneMessageFormatter(_encoding);
        }
    }
}
