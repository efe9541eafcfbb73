using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace CYNOVIK.Libraries.Contracts.Formatters
{
    /// <summary>
    /// JSON behaviour of the service web endpoints. Replies are written with Newtonsoft.Json, since
    /// an Item's Data can hold any object (anonymous ones too) that WCF's own serializer refuses.
    /// Request bodies of POST operations are read by NewtonsoftJsonDispatchFormatter too, wrapped
    /// ones in any format, because Mono's own formatter never runs a wrapped POST with two or more
    /// parameters (it answers 200 with an empty body). A failure outside the operation's own
    /// handling is answered as 500 with its message, since Mono's host stops on writing a fault;
    /// a request body that cannot be read (see NewtonsoftJsonDispatchFormatter) as 400.
    /// </summary>
    public class NewtonsoftJsonBehavior : WebHttpBehavior, IErrorHandler
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            var defaultFormatter = base.GetRequestDispatchFormatter(operation, endpoint);
            var webInvoke = operation.Behaviors.Find<WebInvokeAttribute>();
            // GET operations take their parameters from the URI only.
            if (webInvoke == null || operation.Messages[0].Body.Parts.Count == 0)
            {
                return defaultFormatter;
            }

            var bodyStyle = webInvoke.IsBodyStyleSetExplicitly ? webInvoke.BodyStyle : DefaultBodyStyle;
            bool wrapped = bodyStyle == WebMessageBodyStyle.Wrapped || bodyStyle == WebMessageBodyStyle.WrappedRequest;
            return new NewtonsoftJsonDispatchFormatter(operation, defaultFormatter, wrapped, new UriTemplate(webInvoke.UriTemplate ?? operation.Name), endpoint.Address.Uri);
        }

        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            var defaultFormatter = base.GetReplyDispatchFormatter(operation, endpoint);
            var returnValue = operation.Messages.Count > 1 ? operation.Messages[1].Body.ReturnValue : null;
            if (returnValue == null || returnValue.Type == typeof(void)
                || typeof(Stream).IsAssignableFrom(returnValue.Type) || typeof(Message).IsAssignableFrom(returnValue.Type))
            {
                return defaultFormatter;
            }

            return new NewtonsoftJsonDispatchFormatter(operation, defaultFormatter, false);
        }
    
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            base.AddServerErrorHandlers(endpoint, endpointDispatcher);
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
        }

        public bool HandleError(Exception error)
        {
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (fault != null)
            {
                return;
            }

            var body = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(error.Message));
            fault = Message.CreateMessage(version, null, JsonReaderWriterFactory.CreateJsonReader(body, System.Xml.XmlDictionaryReaderQuotas.Max));
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            bool unreadable = error is System.Xml.XmlException || error is Newtonsoft.Json.JsonException;
            var response = new HttpResponseMessageProperty { StatusCode = unreadable ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError };
            response.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }
    }
}
