// Stands in for the MSMQ client (System.Messaging); see System.Messaging.csproj.
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging
{
    public interface IMessageFormatter : ICloneable
    {
        bool CanRead(Message message);

        object Read(Message message);

        void Write(Message message, object obj);
    }

    /// <summary>
    /// The body is the object serialized as XML; it is read back as the first of the target types that fits.
    /// </summary>
    public class XmlMessageFormatter : IMessageFormatter
    {
        private readonly Type[] _targetTypes;

        public XmlMessageFormatter(Type[] targetTypes)
        {
            _targetTypes = targetTypes;
        }

        private XmlSerializer Serializer(Message message)
        {
            message.BodyStream.Position = 0;
            using (var reader = XmlReader.Create(message.BodyStream, new XmlReaderSettings { CloseInput = false }))
            {
                return _targetTypes.Select(t => new XmlSerializer(t)).FirstOrDefault(s => s.CanDeserialize(reader));
            }
        }

        public bool CanRead(Message message)
        {
            return message.BodyStream != null && Serializer(message) != null;
        }

        public object Read(Message message)
        {
            var serializer = Serializer(message);
            if (serializer == null)
            {
                throw new InvalidOperationException("Cannot deserialize the message passed as an argument. Cannot recognize the serialization format.");
            }
            message.BodyStream.Position = 0;
            return serializer.Deserialize(message.BodyStream);
        }

        public void Write(Message message, object obj)
        {
            var stream = new MemoryStream();
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
            message.BodyStream = stream;
        }

        public object Clone()
        {
            return new XmlMessageFormatter(_targetTypes);
        }
    }

    public class BinaryMessageFormatter : IMessageFormatter
    {
        public bool CanRead(Message message)
        {
            // Any body counts as readable in this stub; the real formatter also requires the
            // message's body type to mark a binary-serialized object.
            return message.BodyStream != null;
        }

        public object Read(Message message)
        {
            message.BodyStream.Position = 0;
            return new BinaryFormatter().Deserialize(message.BodyStream);
        }

        public void Write(Message message, object obj)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            message.BodyStream = stream;
        }

        public object Clone()
        {
            return new BinaryMessageFormatter();
        }
    }

    /// <summary>
    /// A string body is kept as UTF-16 text and a byte array as it is; the body reads back as text.
    /// </summary>
    public class ActiveXMessageFormatter : IMessageFormatter
    {
        public bool CanRead(Message message)
        {
            return message.BodyStream != null;
        }

        public object Read(Message message)
        {
            message.BodyStream.Position = 0;
            using (var reader = new StreamReader(message.BodyStream, Encoding.Unicode, false, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        public void Write(Message message, object obj)
        {
            var bytes = obj as byte[];
            // Only strings and byte arrays are accepted here; the real ActiveX formatter also
            // writes primitive types such as int, bool and DateTime and reads each back as its own
            // type.
            if (bytes == null && !(obj is string))
            {
                throw new InvalidOperationException($"The ActiveX formatter cannot write a body of type {obj.GetType()}.");
            }
            message.BodyStream = new MemoryStream(bytes ?? Encoding.Unicode.GetBytes((string)obj));
        }

        public object Clone()
        {
            return new ActiveXMessageFormatter();
        }
    }
}
