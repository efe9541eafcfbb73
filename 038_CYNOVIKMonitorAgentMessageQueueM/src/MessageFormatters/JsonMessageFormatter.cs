using System.IO;
using System.Messaging;
using System.Text;
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.MessageFormatters
{
    /// <summary>
    /// A message body as JSON text in the encoding given: a string body is taken as the JSON
    /// itself, any other object is serialized; reading gives the JSON text.
    /// </summary>
    public class JsonMessageFormatter : IMessageFormatter
    {
        private readonly Encoding _encoding;

        public JsonMessageFormatter(Encoding encoding)
        {
            _encoding = encoding ?? Encoding.UTF8;
        }

        public bool CanRead(Message message)
        {
            return message.BodyStream != null;
        }

        public object Read(Message message)
        {
            message.BodyStream.Position = 0;
            using (var reader = new StreamReader(message.BodyStream, _encoding, false, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        public void Write(Message message, object obj)
        {
            var json = obj as string ?? JsonConvert.SerializeObject(obj);
            message.BodyStream = new MemoryStream(_encoding.GetBytes(json));
        }

        public object Clone()
        {
            return new JsonMessageFormatter(_encoding);
        }
    }
}
