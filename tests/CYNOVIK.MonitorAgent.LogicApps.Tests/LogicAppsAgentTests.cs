using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using AzureManagementApi;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using Xunit;

namespace CYNOVIK.MonitorAgent.LogicApps.Tests
{
    /// <summary>
    /// The agent's Core as the host builds it, serving its API on the test's App.config endpoint,
    /// with the Azure management stand-in (on a copy of its data) as Azure.
    /// </summary>
    public sealed class LogicAppsAgent : IDisposable
    {
        private class TestCore : Core
        {
            public TestCore(ref IServiceSettings settings) : base(ref settings) { }

            public string Key => _apiConnection.XApiKey;
        }

        public const string Api = "http://127.0.0.1:9641/LogicApps/";

        /// <summary>Nothing to do: the fixture runs this assembly only to make it the entry assembly.</summary>
        public static void Main() { }
        public const string Workflows = "subscriptions/11111111-1111-1111-1111-111111111111/resourceGroups/rg-integration/providers/Microsoft.Logic/workflows/";
        public readonly string Data = Path.Combine(Path.GetTempPath(), "logicapps-tests-" + Guid.NewGuid().ToString("N"));
        private readonly AzureManagementServer _azure;
        private readonly TestCore _core;
        public readonly HttpClient Client = new HttpClient();

        public LogicAppsAgent()
        {
            // The program's folder and configuration come from the entry assembly, which a test's AppDomain lacks until it runs one.
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(LogicAppsAgent).Assembly.Location);
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Data, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            _azure = new AzureManagementServer("http://127.0.0.1:9640/", Data);
            _azure.Start();

            File.WriteAllText("logicapps.tests.settings.json", "{\"Environment\":\"Test\",\"Version\":\"1.3\",\"CultureInfo\":\"en-US\",\"Subscriptions\":[{\"Name\":\"Integration\",\"SubscriptionId\":\"11111111-1111-1111-1111-111111111111\",\"ResourceGroups\":[{\"Name\":\"rg-integration\"}],\"TenantId\":\"tenant-1\",\"ClientId\":\"client-1\",\"ClientSecret\":\"secret-1\",\"Log\":{\"Enabled\":false},\"Monitor\":{\"Enabled\":true}}]}");
            var settings = new ExtendedServiceSettings { ServiceName = "Logic Apps" };
            ServiceApi.UpdateServiceSettingsFromModel(ref settings, ServiceApi.LoadSettings(File.ReadAllText("logicapps.tests.settings.json")));
            IServiceSettings serviceSettings = settings;
            _core = new TestCore(ref serviceSettings);
            Client.DefaultRequestHeaders.Add("X-ApiKey", _core.Key);

            for (int i = 0; i < 100 && Resources().Count == 0; i++)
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

        public string State(string logicApp)
        {
            return (string)JObject.Parse(File.ReadAllText(Path.Combine(Data, Workflows + logicApp + ".json")))["properties"]["state"];
        }

        public void Dispose()
        {
            _core.Stop();
            _azure.Dispose();
        }
    }

    public class LogicAppsAgentTests : IClassFixture<LogicAppsAgent>
    {
        private const string Application = "Integration (local)/rg-integration/";
        private readonly LogicAppsAgent _agent;

        public LogicAppsAgentTests(LogicAppsAgent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void SourceShowsTheLastRunOfEachLogicApp()
        {
            var runs = _agent.Resources().Where(r => (int)r["CategoryId"] == 2).ToDictionary(r => (string)r["Name"], r => r["StatusCode"].ToString());

            // orders-la last ran Succeeded, invoices-la Failed, archive-la is still Running.
            Assert.NotEqual(runs["orders-la"], runs["invoices-la"]);
            Assert.Equal(runs["invoices-la"], runs["archive-la"]);
        }

        [Fact]
        public void DisableLogicAppDisablesItInAzure()
        {
            var reply = _agent.Post("DisableLogicApp", "{\"resourceName\":\"orders-la\",\"categoryName\":\"Logic App\",\"applicationName\":\"" + Application + "orders-la\"}");

            Assert.True(reply.IsSuccessStatusCode, reply.Content.ReadAsStringAsync().Result);
            Assert.Equal("Disabled", _agent.State("orders-la"));
        }

        [Fact]
        public void EnableLogicAppEnablesItInAzure()
        {
            _agent.Post("EnableLogicApp", "{\"resourceName\":\"archive-la\",\"categoryName\":\"Logic App\",\"applicationName\":\"" + Application + "archive-la\"}");

            Assert.Equal("Enabled", _agent.State("archive-la"));
        }

        [Fact]
        public void DetailsOfAnUnknownLogicAppIsABadRequest()
        {
            var reply = _agent.Client.GetAsync(LogicAppsAgent.Api + "Details?resourceName=nope&categoryName=Logic%20App&applicationName=" + Uri.EscapeDataString(Application + "nope")).Result;

            Assert.Equal(400, (int)reply.StatusCode);
        }
    }
}
