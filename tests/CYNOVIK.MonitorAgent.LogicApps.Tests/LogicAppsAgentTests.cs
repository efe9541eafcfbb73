/*
 * Runs the Logic Apps agent against a local Azure management server and checks it through its HTTP
 * API and through its log item. The LogicAppsAgent fixture copies the Data folder to a fresh temp
 * folder and starts the management server on that copy. It then writes a settings file, builds the
 * agent's Core and waits until the source lists resources. All tests in LogicAppsAgentTests share
 * that one fixture, and they read workflow files back from the copy to see what the agent changed.
 * The log-item test writes run files into the same folder and hosts a SOAP recorder for the Log
 * API. It then runs the log item several times, the last time in a new AppDomain, and checks which
 * runs are sent and in what order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Threading;
using AzureManagementApi;
using CYNOVIK.Libraries.Contracts.LogApi;
using CYNOVIK.Libraries.Contracts.LogApi.Data;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using CYNOVIK.MonitorAgent.LogicApps.WorkerItems;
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
        /// <summary>
        /// Core subclass whose only addition is the API key of the Core's connection, so the test
        /// client can send that key with its requests.
        /// </summary>
        private class TestCore : Core
        {
            public TestCore(ref IServiceSettings settings) : base(ref settings) { }

            public string Key => _apiConnection.XApiKey;
        }

        /// <summary>
        /// Base address that every helper builds its requests on, e.g. Api + "source"; it has to
        /// match the endpoint the Core serves.
        /// </summary>
        public const string Api = "http://127.0.0.1:9641/LogicApps/";

        /// <summary>Nothing to do: the fixture runs this assembly only to make it the entry assembly.</summary>
        public static void Main() { }
        /// <summary>
        /// Path of the workflow folder relative to Data; State appends a workflow name and .json to
        /// it to find one workflow file.
        /// </summary>
        public const string Workflows = "subscriptions/11111111-1111-1111-1111-111111111111/resourceGroups/rg-integration/providers/Microsoft.Logic/workflows/";
        /// <summary>
        /// A new folder for each fixture instance, so workflow edits made during a run never reach
        /// the files in the build output.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "logicapps-tests-" + Guid.NewGuid().ToString("N"));
        private readonly AzureManagementServer _azure;
        private readonly TestCore _core;
        public readonly HttpClient Client = new HttpClient();

        public LogicAppsAgent()
        {
            // The program's folder and configuration come from the entry assembly, which a test's AppDomain lacks until it runs one.
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(LogicAppsAgent).Assembly.Location);
            // The data comes from the Data folder next to the test assembly, and each file keeps
            // its relative path under the temp folder.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Data, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The server serves the copied folder, so it reads and writes the copy. It starts
            // before the Core so the Core's first poll can reach it.
            _azure = new AzureManagementServer("http://127.0.0.1:9640/", Data);
            _azure.Start();

            // The settings go through a file and the service's own loader, as a host's settings
            // would. Logging is off and monitoring is on for rg-integration. The log-item test
            // later deletes a sent-runs file kept beside this file name.
            File.WriteAllText("logicapps.tests.settings.json", "{\"Environment\":\"Test\",\"Version\":\"1.3\",\"CultureInfo\":\"en-US\",\"Subscriptions\":[{\"Name\":\"Integration\",\"SubscriptionId\":\"11111111-1111-1111-1111-111111111111\",\"ResourceGroups\":[{\"Name\":\"rg-integration\"}],\"TenantId\":\"tenant-1\",\"ClientId\":\"client-1\",\"ClientSecret\":\"secret-1\",\"Log\":{\"Enabled\":false},\"Monitor\":{\"Enabled\":true}}]}");
            var settings = new ExtendedServiceSettings { ServiceName = "Logic Apps" };
            ServiceApi.UpdateServiceSettingsFromModel(ref settings, ServiceApi.LoadSettings(File.ReadAllText("logicapps.tests.settings.json")));
            IServiceSettings serviceSettings = settings;
            _core = new TestCore(ref serviceSettings);
            // Every request the Client sends carries the key that the Core holds.
            Client.DefaultRequestHeaders.Add("X-ApiKey", _core.Key);

            // Polls the source up to 100 times, 100 ms apart (about 10 s), until the first
            // monitoring pass has reported resources. If the list is still empty after that, the
            // fixture carries on anyway.
            for (int i = 0; i < 100 && Resources().Count == 0; i++)
                Thread.Sleep(100);
        }

        public JArray Resources()
        {
            // Blocks on the call and returns the Resources array of the source reply.
            return (JArray)JObject.Parse(Client.GetStringAsync(Api + "source").Result)["Resources"];
        }

        public HttpResponseMessage Post(string operation, string body)
        {
            return Client.PostAsync(Api + operation, new StringContent(body, Encoding.UTF8, "application/json")).Result;
        }

        public string State(string logicApp)
        {
            // Reads the state from the server's data file, not from the agent, so a test sees what
            // the Azure side now holds.
            return (string)JObject.Parse(File.ReadAllText(Path.Combine(Data, Workflows + logicApp + ".json")))["properties"]["state"];
        }

        public void Dispose()
        {
            // The Core is stopped first, while the server it talks to is still running.
            _core.Stop();
            _azure.Dispose();
        }
    }

    /// <summary>
    /// The Log API as the agent's log item reaches it (SOAP, basicHttpBinding): notes the run of each event.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LogApiRecorder : ILogApiService
    {
        /// <summary>
        /// The log item's settings point to this address, and the test hosts the recorder on it.
        /// </summary>
        public const string Address = "http://127.0.0.1:9642/LogApiService.svc/soap";
        /// <summary>
        /// A concurrent queue, because calls arrive on service threads while the test reads it;
        /// entries stay in arrival order, which the order assertion relies on.
        /// </summary>
        public readonly ConcurrentQueue<string> Runs = new ConcurrentQueue<string>();

        public LogReceipt LogEvent(Event e, int logAgentId)
        {
            // One entry per event, as endpoint/module, e.g. sync-la/run-1.
            Runs.Enqueue(e.EndPointName + "/" + e.ProcessingModuleName);
            return new LogReceipt { LogStatus = LogStatus.Success };
        }
    }

    public class LogicAppsAgentTests : IClassFixture<LogicAppsAgent>
    {
        /// <summary>
        /// Prefix of applicationName; each test appends the logic app's name to it.
        /// </summary>
        private const string Application = "Integration (local)/rg-integration/";
        private readonly LogicAppsAgent _agent;

        public LogicAppsAgentTests(LogicAppsAgent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void SourceShowsTheLastRunOfEachLogicApp()
        {
            // Keeps the resources with CategoryId 2 and maps each name to its status code as text.
            var runs = _agent.Resources().Where(r => (int)r["CategoryId"] == 2).ToDictionary(r => (string)r["Name"], r => r["StatusCode"].ToString());

            // orders-la last ran Succeeded, invoices-la Failed, archive-la is still Running.
            Assert.NotEqual(runs["orders-la"], runs["invoices-la"]);
            // Failed and Running must give the same status code, and Succeeded a different one.
            Assert.Equal(runs["invoices-la"], runs["archive-la"]);
        }

        [Fact]
        public void DisableLogicAppDisablesItInAzure()
        {
            var reply = _agent.Post("DisableLogicApp", "{\"resourceName\":\"orders-la\",\"categoryName\":\"Logic App\",\"applicationName\":\"" + Application + "orders-la\"}");

            // If the call fails, the reply body becomes the failure message.
            Assert.True(reply.IsSuccessStatusCode, reply.Content.ReadAsStringAsync().Result);
            Assert.Equal("Disabled", _agent.State("orders-la"));
        }

        [Fact]
        public void EnableLogicAppEnablesItInAzure()
        {
            // The reply is not checked; only the state in the workflow file counts.
            _agent.Post("EnableLogicApp", "{\"resourceName\":\"archive-la\",\"categoryName\":\"Logic App\",\"applicationName\":\"" + Application + "archive-la\"}");

            Assert.Equal("Enabled", _agent.State("archive-la"));
        }

        [Fact]
        public void DetailsOfAnUnknownLogicAppIsABadRequest()
        {
            // applicationName contains spaces, parentheses and slashes, so it is escaped.
            var reply = _agent.Client.GetAsync(LogicAppsAgent.Api + "Details?resourceName=nope&categoryName=Logic%20App&applicationName=" + Uri.EscapeDataString(Application + "nope")).Result;

            Assert.Equal(400, (int)reply.StatusCode);
        }

        /// <summary>
        /// One run of the log item as the agent's Core adds it, for a subscription logging the resource group
        /// rg-logs to the recorder; its sent runs are kept beside the agent's settings file.
        /// </summary>
        private static void RunLogItem()
        {
            // The settings are built in memory without the fixture, so this method also runs
            // inside a new AppDomain.
            var settings = new ExtendedServiceSettings { ServiceName = "Logic Apps" };
            // Monitoring is off and logging is on, for rg-logs only, with the recorder as the Log
            // API.
            ServiceApi.UpdateServiceSettingsFromModel(ref settings, ServiceApi.LoadSettings("{\"Version\":\"1.3\",\"Subscriptions\":[{\"Name\":\"Integration\",\"SubscriptionId\":\"11111111-1111-1111-1111-111111111111\",\"ResourceGroups\":[{\"Name\":\"rg-logs\"}],\"TenantId\":\"tenant-1\",\"ClientId\":\"client-1\",\"ClientSecret\":\"secret-1\",\"Log\":{\"Enabled\":true,\"LogAPI\":\"" + LogApiRecorder.Address + "\",\"LogAgentId\":1},\"Monitor\":{\"Enabled\":false}}]}"));
            IServiceSettings serviceSettings = settings;
            var logItem = new LogicAppsLogWorkItem(60000, "test", ref serviceSettings);
            // After starting, the method waits on CompletedRun, so it returns only when one pass
            // has finished; the item is then stopped before the next call makes a new one.
            logItem.Start(true);
            logItem.CompletedRun.WaitOne();
            logItem.Stop();
        }

        /// <summary>
        /// The sync-la workflow in rg-logs, the only resource group these log settings name.
        /// </summary>
        private const string SyncLogicApp = "subscriptions/11111111-1111-1111-1111-111111111111/resourceGroups/rg-logs/providers/Microsoft.Logic/workflows/sync-la";

        private void WriteRun(string name, string startTime, string status)
        {
            var run = SyncLogicApp + "/runs/" + name;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_agent.Data, run)));
            // A Running run gets no endTime, while any other status gets the same fixed endTime;
            // an existing file for that run is overwritten.
            File.WriteAllText(Path.Combine(_agent.Data, run + ".json"), "{\"id\":\"/" + run + "\",\"name\":\"" + name + "\",\"properties\":{\"startTime\":\"" + startTime + "\"," + (status == "Running" ? "" : "\"endTime\":\"2026-12-12T23:30:00Z\",") + "\"status\":\"" + status + "\"}}");
        }

        [Fact]
        public void LogItemSendsEachRunOnceWhenItHasFinishedAlsoAfterARestart()
        {
            // run-1 has finished and run-2 is still running when the first pass reads them.
            WriteRun("run-1", "2026-12-12T21:00:00Z", "Succeeded");
            WriteRun("run-2", "2026-12-12T22:00:00Z", "Running");
            // The workflow file itself has empty properties; only its runs matter here.
            File.WriteAllText(Path.Combine(_agent.Data, SyncLogicApp + ".json"), "{\"id\":\"/" + SyncLogicApp + "\",\"name\":\"sync-la\",\"properties\":{}}");
            // The sent runs beside the settings file (logicapps.tests.settings.json), left by an earlier test run.
            File.Delete("logicapps.tests.settings.sent.txt");
            var logApi = new LogApiRecorder();
            var host = new ServiceHost(logApi);
            host.AddServiceEndpoint(typeof(ILogApiService), new BasicHttpBinding(), LogApiRecorder.Address);
            // Opened before the first pass, so the log item can reach the recorder at that
            // address.
            host.Open();
            try
            {
                // First pass: run-1 is sent, and run-2 is held back while it is Running.
                RunLogItem();
                WriteRun("run-3", "2026-12-12T23:00:00Z", "Succeeded");
                // Second pass: run-3 is new and finished, so it is sent, and run-1 is not sent
                // again.
                RunLogItem();
                // run-2 finishes after the later run-3 was sent.
                WriteRun("run-2", "2026-12-12T22:00:00Z", "Failed");
                // Third pass: run-2 has now failed and is sent, although a run that started later
                // was sent before it.
                RunLogItem();
                // Exactly three events, in the order the passes sent them.
                Assert.Equal(new[] { "sync-la/run-1", "sync-la/run-3", "sync-la/run-2" }, logApi.Runs.ToArray());

                // The agent restarts (a new AppDomain, as a new process starts): nothing is sent again.
                var restarted = AppDomain.CreateDomain("restarted", null, AppDomain.CurrentDomain.SetupInformation);
                // The new AppDomain shares no static state with this one, so only what the log
                // item saved beside the settings file can stop a resend; the count must stay at 3.
                restarted.DoCallBack(RunLogItem);
                AppDomain.Unload(restarted);
                Assert.Equal(3, logApi.Runs.Count);
            }
            finally
            {
                // Closes the recorder's host even when an assertion fails, so the address is free
                // for the next run.
                host.Close();
            }
        }
    }
}
