using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.Contracts.Formatters
{
    /// <summary>
    /// Reads an operation's body parameters and writes its reply as JSON (see
    /// NewtonsoftJsonBehavior). A JSON body is turned back into its text and read with
    /// Newtonsoft.Json: a wrapped body by parameter name, a bare one as the single parameter (a
    /// string parameter takes a body that is not a JSON string as its JSON text, e.g. a settings
    /// document). A wrapped XML body is read element by element by parameter name; anything else
    /// goes to WCF's own formatter.
    /// </summary>
    public class NewtonsoftJsonDispatchFormatter : IDispatchMessageFormatter
    {
        private readonly OperationDescription _operation;
        private readonly IDispatchMessageFormatter _defaultFormatter;
        private readonly bool _wrapped;
        private readonly UriTemplate _template;
        private readonly Uri _baseAddress;

        public NewtonsoftJsonDispatchFormatter(OperationDescription operation, IDispatchMessageFormatter defaultFormatter, bool wrapped, UriTemplate template = null, Uri baseAddress = null)
        {
            _operation = operation;
            _defaultFormatter = defaultFormatter;
            _wrapped = wrapped;
            _template = template;
            _baseAddress = baseAddress;
        }

        /// <summary>
        /// A body that cannot be read (Mono's JSON reader raises an XmlException) is thrown as from
        /// the operation, since Mono hands only those failures to the error handlers and answers
        /// others with 200 and an empty body; NewtonsoftJsonBehavior answers it as a bad request.
        /// </summary>
        public void DeserializeRequest(Message message, object[] parameters)
        {
            try
            {
                ReadRequest(message, parameters);
            }
            catch (Exception ex) when (ex is XmlException || ex is JsonException)
            {
                throw new TargetInvocationException(ex);
            }
        }

        /// <summary>
        /// Mono sets the request's UriTemplateMatch in its own formatter only, so a body read here
        /// sets it, as the operations read the request URI from it.
        /// </summary>
        private void ReadRequest(Message message, object[] parameters)
        {
            var request = WebOperationContext.Current.IncomingRequest;
            if (request.UriTemplateMatch == null && _template != null)
            {
                request.UriTemplateMatch = _template.Match(_baseAddress, message.Headers.To);
            }

            object property;
            message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out property);
            var format = property is WebBodyFormatMessageProperty ? ((WebBodyFormatMessageProperty)property).Format : WebContentFormat.Default;
            var parts = _operation.Messages[0].Body.Parts;

            if (!(format == WebContentFormat.Json || (format == WebContentFormat.Xml && _wrapped)))
            {
                _defaultFormatter.DeserializeRequest(message, parameters);
                return;
            }

            foreach (var part in parts)
            {
                parameters[part.Index] = part.Type.IsValueType ? Activator.CreateInstance(part.Type) : null;
            }

            if (message.IsEmpty)
            {
                return;
            }

            using (var reader = message.GetReaderAtBodyContents())
            {
                if (format == WebContentFormat.Json)
                {
                    string body;
                    using (var stream = new MemoryStream())
                    {
                        using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false))
                        {
                            writer.WriteNode(reader, false);
                        }

                        body = Encoding.UTF8.GetString(stream.ToArray());
                    }

                    if (!_wrapped)
                    {
                        var part = parts[0];
                        var token = JToken.Parse(body);
                        parameters[part.Index] = part.Type == typeof(string) && token.Type != JTokenType.String
                            ? token.ToString(Newtonsoft.Json.Formatting.None)
                            : token.ToObject(part.Type);
                        return;
                    }

                    var json = JObject.Parse(body);
                    foreach (var part in parts)
                    {
                        JToken token;
                        if (json.TryGetValue(part.Name, StringComparison.OrdinalIgnoreCase, out token))
                        {
                            parameters[part.Index] = token.ToObject(part.Type);
                        }
                    }

                    return;
                }

                // Wrapped XML: the operation's element holds one child element per parameter.
                reader.ReadStartElement();
                while (reader.IsStartElement())
                {
                    var part = parts.FirstOrDefault(p => string.Equals(p.Name, reader.LocalName, StringComparison.OrdinalIgnoreCase));
                    if (part == null)
                    {
                        reader.Skip();
                        continue;
                    }

                    var serializer = new DataContractSerializer(part.Type, reader.LocalName, reader.NamespaceURI);
                    parameters[part.Index] = serializer.ReadObject(reader, false);
                }
            }
        }

        /// <summary>
        /// The JSON text goes out through WCF's JSON writer in its XML form, and the status, headers
        /// and content type the operation set are put on the reply here. A null result (e.g. a 304
        /// or 401 answer) gives an empty body.
        /// </summary>
        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            var reply = result == null
                ? Message.CreateMessage(messageVersion, _operation.Messages[1].Action, new EmptyBodyWriter())
                : Message.CreateMessage(messageVersion, _operation.Messages[1].Action,
                    JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result)), XmlDictionaryReaderQuotas.Max));
            reply.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));

            var outgoing = WebOperationContext.Current.OutgoingResponse;
            var response = new HttpResponseMessageProperty { StatusCode = outgoing.StatusCode };
            if (!string.IsNullOrEmpty(outgoing.StatusDescription))
            {
                response.StatusDescription = outgoing.StatusDescription;
            }

            foreach (string header in outgoing.Headers.AllKeys)
            {
                response.Headers[header] = outgoing.Headers[header];
            }

            response.Headers[HttpResponseHeader.ContentType] = string.IsNullOrEmpty(outgoing.ContentType) ? "application/json; charset=utf-8" : outgoing.ContentType;
            reply.Properties[HttpResponseMessageProperty.Name] = response;
            return reply;
        }

        /// <summary>
        /// A body with nothing in it; WCF's CreateMessage without a body writes a serialized null.
        /// </summary>
        private class EmptyBodyWriter : BodyWriter
        {
            public EmptyBodyWriter() : base(true)
            {
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
            }
        }
    }
}
