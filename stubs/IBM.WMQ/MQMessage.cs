// Stands in for the IBM MQ classes for .NET (IBM.WMQ), which neither Debian nor the package registry serves.
// Queue managers and their queues are kept in a folder on this machine (see MQQueueManager.cs).
using System;
using System.Text;

namespace IBM.WMQ
{
    /// <summary>
    /// A message: its text, read from a read position that ReadString moves on.
    /// </summary>
    public class MQMessage
    {
        private int _position;

        public string Format { get; set; }

        public int Persistence { get; set; }

        /// <summary>
        /// When the message was put (UTC).
        /// </summary>
        public DateTime PutDateTime { get; set; }

        internal string Text { get; set; } = string.Empty;

        public int MessageLength
        {
            get { return Encoding.UTF8.GetByteCount(Text); }
        }

        public void WriteString(string text)
        {
            Text += text;
        }

        public string ReadString(int length)
        {
            var bytes = Encoding.UTF8.GetBytes(Text);
            var read = Encoding.UTF8.GetString(bytes, _position, length);
            _position += length;
            return read;
        }
    }
}
