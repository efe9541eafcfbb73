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
    public class JsonMessageFormatter : NoneMessageFormatter
    {
        public JsonMessageFormatter(Encoding encoding) : base(encoding)
        {
        }

        public override void Write(Message message, object obj)
        {
            base.Write(message, obj as string ?? JsonConvert.SerializeObject(obj));
        }

        public override object Clone()
        {
            return new JsonMessageFormatter(Encoding);
        }
    }
}
