/*
 * An MSMQ message formatter that stores LogEvent objects in a message body as JSON text in a
 * chosen encoding, UTF-8 by default. Write accepts either a LogEvent, serialized with the
 * formatter's settings, or a ready JSON string. The string is test-parsed as a LogEvent unless
 * AllowWriteOfInvalidJsonString is set. Read copies the body stream, decodes it and deserializes a
 * LogEvent, returning null for an empty body. Clone carries over the encoding, the flag and the
 * serializer settings.
 */
using System;
using System.IO;
using System.Messaging;
using System.Text;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.MsmqMessageFormatters
{
    public class LogEventJsonMessageFormatter : IMessageFormatter
    {
        public Encoding Encoding { get; set; }
        public bool AllowWriteOfInvalidJsonString { get; set; }

        private readonly JsonSerializerSettings _serializerSettings;
        /// <summary>
        /// Default settings add $type metadata for objects when serializing; Read switches type
        /// name handling off on its own serializer.
        /// </summary>
        private static readonly JsonSerializerSettings DefaultSerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects
        };

        public LogEventJsonMessageFormatter(Encoding encoding = null)
            : this(encoding, false)
        {
        }
        
        /// <summary>
        /// Internal constructor so that we can clone the formatter while retaining
        /// the value of the "AllowWriteOfInvalidJsonString" flag.
        /// </summary>
        internal LogEventJsonMessageFormatter(Encoding encoding, bool allowWriteOfInvalidJsonString, JsonSerializerSettings serializerSettings = null)
        {
            // A null encoding falls back to UTF-8, and null settings fall back to the static
            // defaults.
            Encoding = encoding ?? Encoding.UTF8;
            _serializerSettings = serializerSettings ?? DefaultSerializerSettings;
            AllowWriteOfInvalidJsonString = allowWriteOfInvalidJsonString;
        }

        /// <inheritdoc />
        public bool CanRead(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            var stream = message.BodyStream;
            // A body counts as readable only when a stream exists, can be read and holds at least
            // one byte.
            return stream != null && stream.CanRead && stream.Length > 0;
        }

        /// <inheritdoc />
        public object Clone()
        {
            // The clone receives the same settings instance rather than a copy.
            return new LogEventJsonMessageFormatter(Encoding, AllowWriteOfInvalidJsonString, _serializerSettings);
        }

        /// <inheritdoc />
        public object Read(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            // A missing or empty body yields null rather than an exception.
            if (!CanRead(message))
            {
                return null;
            }

            // We need to clone the message stream to avoid ObjectDisposedExceptions
            var bodyStream = new MemoryStream();
            message.BodyStream.CopyTo(bodyStream);
            // The original stream is rewound so the message body can still be read after this
            // call.
            message.BodyStream.Position = 0;
            // The copy is rewound too; otherwise the reader would start at its end and read
            // nothing.
            bodyStream.Position = 0;

            using (var payloadStreamReader = new StreamReader(bodyStream, Encoding))
            {
                var serializedObjectValue = payloadStreamReader.ReadToEnd();

                try
                {
                    var serializer = JsonSerializer.Create(_serializerSettings);
                    // Only this serializer instance is changed, so the shared settings object used
                    // by Write keeps its type name handling.
                    serializer.TypeNameHandling = TypeNameHandling.None;
                    using (var jsonReader = new JsonTextReader(new StringReader(serializedObjectValue)))
                    {
                        return serializer.Deserialize<LogEvent>(jsonReader);
                    }
                }
                catch (Exception ex)
                {
                    // Any parse failure, including a body that is not JSON, is rethrown with the
                    // original exception as inner.
                    throw new Exception("Invalid JSON of type LogEvent", ex);
                }
            }
        }

        /// <inheritdoc />
        public void Write(Message message, object obj)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            string jsonString;

            // This is an exact type match, so an object of a class derived from LogEvent falls
            // through to the ArgumentException below.
            if (obj.GetType() == typeof(LogEvent))
            {
                jsonString = JsonConvert.SerializeObject(obj, Formatting.None, _serializerSettings);
            }
            else if (obj.GetType() == typeof(string))
            {
                jsonString = (string)obj;
                // Unless invalid strings are allowed, the string must parse as a LogEvent with
                // default settings; the parsed result is thrown away and only a failure matters.
                if (!AllowWriteOfInvalidJsonString)
                {
                    try
                    {
                        JsonConvert.DeserializeObject<LogEvent>(jsonString);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Invalid JSON of type LogEvent", ex);
                    }
                }
            }
            else
            {
                throw new ArgumentException("Formatter object type should be of type LogEvent", "obj");
            }

            // Whatever the input type, the body ends up as the JSON text encoded with the
            // formatter's Encoding.
            message.BodyStream = new MemoryStream(Encoding.GetBytes(jsonString));
            message.BodyType = 0;
        }
    }
}
