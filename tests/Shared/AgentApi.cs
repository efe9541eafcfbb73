using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using CYNOVIK.Libraries.Contracts.Formatters;
using CYNOVIK.Libraries.Contracts.Helpers;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Tests.Shared
{
    /// <summary>
    /// Serves an agent's API the way its host does (one API instance, the JSON behaviour and the
    /// content type mapper) on a free local port, and calls it with the agent's key.
    /// </summary>
    internal sealed class AgentApi : IDisposable
    {
        public const string Key = "Test-Key";

        private readonly WebServiceHost _host;

        public AgentApi(string url, Type serviceType, Type contract, object api)
        {
            Url = url;
            _host = new WebServiceHost(serviceType, new Uri(url));
            _host.Description.Behaviors.Add(new ServiceApiBehavior(() => api));
            _host.AddServiceEndpoint(contract, new WebHttpBinding { ContentTypeMapper = new NewtonsoftJsonContentTypeMapper() }, "")
                .Behaviors.Add(new NewtonsoftJsonBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            _host.Open();
        }

        public string Url { get; }

        public static string FreeUrl(string path)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/" + path + "/";
        }

        public JObject Get(string operation)
        {
            return Send("GET", operation, null);
        }

        /// <summary>
        /// A POST whose body is the given JSON.
        /// </summary>
        public JObject Post(string operation, JToken body)
        {
            return Send("POST", operation, body.ToString());
        }

        private JObject Send(string method, string operation, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + operation);
            request.Method = method;
            request.Headers["X-ApiKey"] = Key;
            if (body != null)
            {
                request.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                return text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["Value"] = text };
            }
        }

        public void Dispose()
        {
            _host.Close();
        }
    }
}
