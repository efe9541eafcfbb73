using System;
using System.Net;
using System.Net.Sockets;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Tests.Shared
{
    /// <summary>
    /// An agent's API served as its host serves it (AgentHost) on a free local port, called with
    /// the agent's key (AgentClient).
    /// </summary>
    public sealed class AgentApi : IDisposable
    {
        public const string Key = AgentHost.Key;

        private readonly AgentHost _host;
        private readonly AgentClient _client;

        public AgentApi(string url, Type contract, IBaseContract api)
        {
            _host = new AgentHost(contract, api, url);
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
            _host.Dispose();
        }
    }
}
