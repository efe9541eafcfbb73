using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Contracts.Formatters;
using CYNOVIK.Libraries.Contracts.Helpers;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Tests.Shared
{
    /// <summary>
    /// Serves an agent's API the way its host does (one API instance, the JSON behaviour and the
    /// content type mapper) on a free local port, and calls it with the agent's key.
    /// </summary>
    public sealed class AgentApi : IDisposable
    {
        public const string Key = "Test-Key";

        private readonly WebServiceHost _host;
        private readonly AgentClient _client;

        public AgentApi(string url, Type serviceType, Type contract, object api)
        {
            _host = new WebServiceHost(serviceType, new Uri(url));
            _host.Description.Behaviors.Add(new ServiceApiBehavior(() => api));
            _host.AddServiceEndpoint(contract, new WebHttpBinding { ContentTypeMapper = new NewtonsoftJsonContentTypeMapper() }, "")
                .Behaviors.Add(new NewtonsoftJsonBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            _host.Open();
            _client = new AgentClient(url, Key);
        }

        public static string FreeUrl(string path)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/" + path + "/";
        }

        public JToken Get(string operation)
        {
            return _client.Get(operation);
        }

        /// <summary>
        /// A POST whose body is the given JSON.
        /// </summary>
        public JToken Post(string operation, JToken body)
        {
            return _client.Post(operation, body.ToString());
        }

        public void Dispose()
        {
            _host.Close();
        }
    }
}
