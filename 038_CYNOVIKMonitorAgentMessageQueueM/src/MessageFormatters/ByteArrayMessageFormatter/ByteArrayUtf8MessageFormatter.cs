using System.IO;
using System.Messaging;
using System.Text;

namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.MessageFormatters.ByteArrayMessageFormatter
{
    /// <summary>
    /// A message body as raw bytes: a byte array is written as is, text as its UTF-8 bytes;
    /// reading gives the bytes as UTF-8 text.
    /// </summary>
    public class ByteArrayUtf8MessageFormatter : IMessageFormatter
    {
        public bool CanRead(Message message)
        {
            return message.BodyStream != null;
        }

        public object Read(Message message)
        {
            message.BodyStream.Position = 0;
            using (var memory = new MemoryStream())
            {
                message.BodyStream.CopyTo(memory);
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        public void Write(Message message, object obj)
        {
            message.BodyStream = new MemoryStream(obj as byte[] ?? Encoding.UTF8.GetBytes(obj?.ToString() ?? string.Empty));
        }

        public object Clone()
        {
            return new ByteArrayUtf8MessageFormatter();
        }
    }
}
