/*
 * Runs the Mule agent's Core against a local Mule management server and checks it through the
 * agent's HTTP API. The MuleAgent fixture copies mule.json to a temp file and starts the server on
 * it. It then writes settings that name that server mule1, builds the Core and waits until the
 * source lists the orders application. All tests in MuleAgentTests share the fixture; they post
 * operations to the agent and read the data file to see what the server changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using CYNOVIK.MonitorAgent.Mule;
using CYNOVIK.MonitorAgent.Mule.Models;
using MuleManagementApi;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using Xunit;

namespace CYNOVIK.MonitorAgent.Mule.Tests
{
    /// <summary>
    /// The agent's Core as the host builds it, serving its API on the test's App.config endpoint,
    /// with the Mule management stand-in as the server; the key is the one the agent made.
    /// </summary>
    public sealed class MuleAgent : IDisposable
    {
        /// <summary>
        /// Core subclass whose only addition is the API key of the Core's connection, which the
        /// client sends with every request.
        /// </summary>
        private class TestCore : Core
        {
            public TestCore(ref IServiceSettings settings) : base(ref settings) { }

            public string Key => _apiConnection.XApiKey;
        }

        /// <summary>
        /// Base address for the agent's operations, e.g. Api + "StartMuleApplication".
        /// </summary>
        public const string Api = "http://127.0.0.1:9631/Mule/";
        /// <summary>
        /// The tests change this copy of the server's data, never the file in the build output.
        /// </summary>
        public readonly string DataFile = Path.GetTempFileName();
        private readonly MuleServer _mule;
        private readonly TestCore _core;
        public readonly HttpClient Client = new HttpClient();

        public MuleAgent()
        {
            // GetTempFileName has already created an empty file, so overwrite must be true.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "mule.json"), DataFile, true);
            _mule = new MuleServer("http://127.0.0.1:9630/", DataFile, "1337");
            _mule.Start();

            // The settings are loaded through the service's own loader. The one Mule, mule1, has
            // the address the server is started on.
            File.WriteAllText("mule.tests.settings.json", "{\"Environment\":\"Test\",\"Version\":\"1.0\",\"Mules\":[{\"Name\":\"mule1\",\"Address\":\"http://127.0.0.1:9630/\"}]}");
            var settings = new ExtendedServiceSettings { ServiceName = "Mule" };
            ServiceApi.UpdateServiceSettingsFromModel(ref settings, ServiceApi.LoadSettings(File.ReadAllText("mule.tests.settings.json")));
            IServiceSettings serviceSettings = settings;
            _core = new TestCore(ref serviceSettings);
            // Every request carries the key the Core holds.
            Client.DefaultRequestHeaders.Add("X-ApiKey", _core.Key);

            // The first poll of the server runs as soon as the coordinator has started its worker.
            for (int i = 0; i < 100 && Resources().Count(r => r["Name"].ToString() == "orders") == 0; i++)
                Thread.Sleep(100);
        }

        public JArray Resources()
        {
            return (JArray)JObject.Parse(Client.GetStringAsync(Api + "source").Result)["Resources"];
        }

        public HttpResponseMessage Post(string operation, string body)
        {
            return Client.PostAsync(Api + operation, new StringContent(body, Encoding.UTF8, "application/json")).Result;
        }

        public JObject Application(string name)
        {
            // Reads the server's data file directly. Single throws if the name is missing or
            // appears more than once.
            return JObject.Parse(File.ReadAllText(DataFile))["applications"].Cast<JObject>().Single(a => (string)a["name"] == name);
        }

        public void Dispose()
        {
            // The Core is stopped while its server is still running.
            _core.Stop();
            _mule.Dispose();
        }
    }

    public class MuleAgentTests : IClassFixture<MuleAgent>
    {
        private readonly MuleAgent _agent;

        public MuleAgentTests(MuleAgent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void SourceShowsStoppedApplicationsAndDisconnectedEndPointsDown()
        {
            var resources = _agent.Resources();

            // StatusCode is compared as text; orders must be 0.
            Assert.Equal("0", resources.Single(r => (string)r["Name"] == "orders")["StatusCode"].ToString());
            var invoices = resources.Single(r => (string)r["Name"] == "invoices");
            Assert.NotEqual("0", invoices["StatusCode"].ToString());
            // Stopped applications report a non-zero status with the LogText Stopped.
            Assert.Equal("Stopped", (string)invoices["LogText"]);
            Assert.Equal("Disconnected", (string)resources.Single(r => (string)r["Name"] == "ordersOut")["LogText"]);
        }

        [Fact]
        public void StartApplicationStartsItOnTheServer()
        {
            // applicationName is the Mule's name and the application name, joined with a slash.
            var reply = _agent.Post("StartMuleApplication", "{\"resourceName\":\"invoices\",\"categoryName\":\"Application\",\"applicationName\":\"mule1/invoices\"}");

            Assert.True(reply.IsSuccessStatusCode);
            // After the call, the server's data shows the application as not stopped.
            Assert.False((bool)_agent.Application("invoices")["stopped"]);
        }

        [Fact]
        public void DisconnectEndPointDisconnectsItOnTheServer()
        {
            // The reply is not checked; only the endpoint's connected flag in the data file
            // counts.
            _agent.Post("DisconnectMuleEndPoint", "{\"resourceName\":\"ordersIn\",\"categoryName\":\"End Point\",\"applicationName\":\"mule1/orders\"}");

            Assert.False((bool)_agent.Application("orders")["endpoints"].Single(e => (string)e["name"] == "ordersIn")["connected"]);
        }

        [Fact]
        public void StopConnectorStopsItOnTheServer()
        {
            _agent.Post("StopMuleConnector", "{\"resourceName\":\"jmsConnector\",\"categoryName\":\"Connector\",\"applicationName\":\"mule1/orders\"}");

            Assert.False((bool)_agent.Application("orders")["connectors"].Single(c => (string)c["name"] == "jmsConnector")["started"]);
        }

        [Fact]
        public void SaveConfigurationRefusesTwoMulesWithTheSameNameAndAddress()
        {
            // Two Mules with the same name and the same address.
            var settings = "{\"Environment\":\"Test\",\"Version\":\"1.0\",\"Mules\":[{\"Name\":\"m\",\"Address\":\"http://127.0.0.1:9630/\"},{\"Name\":\"m\",\"Address\":\"http://127.0.0.1:9630/\"}]}";
            // The settings go as one JSON string literal, without indentation.
            var reply = _agent.Post("SaveConfiguration", new JValue(settings).ToString(Newtonsoft.Json.Formatting.None));

            Assert.Equal(400, (int)reply.StatusCode);
            // A 400 reply whose body names the uniqueness rule.
            Assert.Contains("Name and Address must be unique", reply.Content.ReadAsStringAsync().Result);
        }
    }
}
