/*
 * Runs the Azure App Services agent end to end against a local Azure management server that works
 * on a temporary copy of the test data. The AppServicesAgent fixture copies the data and starts
 * that server. It then writes a settings file, builds the agent's Core from it and waits until the
 * agent's source lists at least five resources. All the tests in the class share this one fixture
 * and call the agent's API over HTTP with its key. They check how web jobs are rated, listed, run,
 * started, stopped and described, and that configurations without a client secret are refused.
 * Several tests read or move the JSON files under Data to see what reached the management side.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using AzureManagementApi;
using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using Xunit;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Tests
{
    /// <summary>
    /// The agent's Core as the host builds it, serving its API on the test's App.config endpoint,
    /// with the Azure management stand-in (on a copy of its data) as Azure.
    /// </summary>
    public sealed class AppServicesAgent : IDisposable
    {
        /// <summary>
        /// Exposes the key of Core's API connection so that the fixture's client can authenticate.
        /// </summary>
        private class TestCore : Core
        {
            public TestCore(ref IServiceSettings settings) : base(ref settings) { }

            /// <summary>
            /// Every request the client sends carries this key as X-ApiKey.
            /// </summary>
            public string Key => _apiConnection.XApiKey;
        }

        /// <summary>
        /// The base address that every request helper below puts in front of an operation name.
        /// </summary>
        public const string Api = "http://127.0.0.1:9657/AzureAppServices/";

        /// <summary>Nothing to do: the fixture runs this assembly only to make it the entry assembly.</summary>
        public static void Main() { }
        /// <summary>
        /// The site's folder under Data; Json and the tests append job paths to it to read the
        /// state the management server stores.
        /// </summary>
        public const string Site = "subscriptions/11111111-1111-1111-1111-111111111111/resourceGroups/rg-integration/providers/Microsoft.Web/sites/shop-site/";
        /// <summary>
        /// Sent as applicationName with every request, so it must match the name under which the
        /// agent lists the site.
        /// </summary>
        public const string Application = "Integration (local)/rg-integration/shop-site";
        /// <summary>
        /// A fresh folder per fixture, so that tests which change job files leave the build
        /// output's Data untouched.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "appservices-tests-" + Guid.NewGuid().ToString("N"));
        private readonly AzureManagementServer _azure;
        private readonly TestCore _core;
        public readonly HttpClient Client = new HttpClient();

        public AppServicesAgent()
        {
            // The program's folder and configuration come from the entry assembly, which a test's AppDomain lacks until it runs one.
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(AppServicesAgent).Assembly.Location);
            // Copies every file under the output's Data folder into the temporary folder, keeping
            // the subfolders.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative path is found by cutting the source folder and its separator off
                // each file name.
                var target = Path.Combine(Data, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The management server serves from the copy, so any change the agent causes shows up
            // in Data.
            _azure = new AzureManagementServer("http://127.0.0.1:9656/", Data);
            _azure.Start();

            // Written to the working folder and read straight back below; the subscription matches
            // the one in Site, and both job kinds are enabled.
            File.WriteAllText("appservices.tests.settings.json", "{\"Environment\":\"Test\",\"Version\":\"1.1\",\"CultureInfo\":\"en-US\",\"Subscriptions\":[{\"SubscriptionId\":\"11111111-1111-1111-1111-111111111111\",\"ResourceGroup\":\"rg-integration\",\"TenantId\":\"tenant-1\",\"ClientId\":\"client-1\",\"ClientSecret\":\"secret-1\",\"WebJobsTriggered\":{\"Enabled\":true,\"WarningTimeSpan\":\"\",\"ErrorTimeSpan\":\"\",\"DurationWarning\":600,\"DurationError\":3600,\"SpecificWebJobs\":[]},\"WebJobsContinuous\":{\"Enabled\":true}}]}");
            var settings = new ExtendedServiceSettings { ServiceName = "Azure App Services" };
            IServiceSettings serviceSettings = settings;
            // Loads the JSON into the settings model and copies it into the service settings
            // before Core is built from them.
            ServiceApi.UpdateServiceSettingsFromModel(ref serviceSettings, ServiceApi.LoadSettings(File.ReadAllText("appservices.tests.settings.json")));
            _core = new TestCore(ref serviceSettings);
            Client.DefaultRequestHeaders.Add("X-ApiKey", _core.Key);

            // Polls up to 100 times, 100 ms apart, for about ten seconds until at least five
            // resources are listed; a request that fails throws here instead of being retried.
            for (int i = 0; i < 100 && Resources().Count < 5; i++)
                Thread.Sleep(100);
        }

        public JArray Resources()
        {
            // The agent's source reply holds the job list in its Resources array.
            return (JArray)JObject.Parse(Client.GetStringAsync(Api + "source").Result)["Resources"];
        }

        public HttpResponseMessage Post(string operation, string resource, string category)
        {
            // Operations take the resource, category and application as a JSON body with these
            // lower-camel-case names.
            var body = new JObject { ["resourceName"] = resource, ["categoryName"] = category, ["applicationName"] = Application };
            return Client.PostAsync(Api + operation, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
        }

        public string Get(string operation, string resource, string category, string extra = "")
        {
            // Values are escaped into the query string; extra is added as it is, so callers begin
            // it with '&'.
            return Client.GetStringAsync(string.Format("{0}{1}?resourceName={2}&categoryName={3}&applicationName={4}{5}", Api, operation,
                Uri.EscapeDataString(resource), Uri.EscapeDataString(category), Uri.EscapeDataString(Application), extra)).Result;
        }

        public JObject Json(string path)
        {
            // Reads the management server's stored JSON for a job path under the site folder, to
            // see what the agent changed.
            return JObject.Parse(System.IO.File.ReadAllText(Path.Combine(Data, Site + path + ".json")));
        }

        /// <summary>
        /// Stops the agent first, then the management server.
        /// </summary>
        public void Dispose()
        {
            _core.Stop();
            _azure.Dispose();
        }
    }

    public class AppServicesAgentTests : IClassFixture<AppServicesAgent>
    {
        private const string Triggered = "Web Job - Triggered";
        private const string Continuous = "Web Job - Continuous";
        private readonly AppServicesAgent _agent;

        public AppServicesAgentTests(AppServicesAgent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void SourceRatesTriggeredJobsByTheirLatestRun()
        {
            // Keyed by job name, with each status rendered as text, so three distinct values mean
            // three different ratings.
            var jobs = _agent.Resources().Where(r => (int)r["CategoryId"] == 2).ToDictionary(r => (string)r["Name"], r => r["StatusCode"].ToString());

            // nightly-import succeeded, cleanup failed, report ran longer than the warning duration.
            Assert.Equal(3, jobs.Values.Distinct().Count());
        }

        [Fact]
        public void HistoryListsTheRunsOfATriggeredJob()
        {
            Assert.Contains("202612120100000", _agent.Get("WebJobHistory", "nightly-import", Triggered, "&page=1"));
        }

        [Fact]
        public void DownloadWebJobOutputGivesTheRunsOutput()
        {
            Assert.Contains("\"Items\"", _agent.Get("DownloadWebJobOutput", "cleanup", Triggered, "&identifier=202612130200000"));
        }

        [Fact]
        public void RunWebJobAddsARun()
        {
            // Counts the history files of report before the run.
            var before = Directory.GetFiles(Path.Combine(_agent.Data, AppServicesAgent.Site + "triggeredwebjobs/report/history"), "*.json").Length;

            _agent.Post("RunWebJob", "report", Triggered);

            // A started run is stored by the management server as one more JSON file in the job's
            // history.
            Assert.Equal(before + 1, Directory.GetFiles(Path.Combine(_agent.Data, AppServicesAgent.Site + "triggeredwebjobs/report/history"), "*.json").Length);
        }

        [Fact]
        public void ARunAzureRefusesAnswersTheError()
        {
            var job = Path.Combine(_agent.Data, AppServicesAgent.Site + "triggeredwebjobs/cleanup.json");
            _agent.Resources(); // waits for a job list refresh an earlier run started, which would drop the job
            // Moving the job's file away makes the management server refuse the run; finally puts
            // it back for later tests even if the post throws.
            File.Move(job, job + ".away");
            HttpResponseMessage reply;
            try { reply = _agent.Post("RunWebJob", "cleanup", Triggered); }
            finally { File.Move(job + ".away", job); }

            // The refusal comes back as 200, with the error message in the body rather than in the
            // status.
            Assert.Equal(200, (int)reply.StatusCode);
            Assert.Contains("Web Job 'cleanup' could not be started", reply.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void StartAndStopWebJobChangeTheContinuousJob()
        {
            // Each post changes the stored status, which is read straight from the management
            // server's file.
            _agent.Post("StartWebJob", "mailer", Continuous);
            Assert.Equal("Running", (string)_agent.Json("continuouswebjobs/mailer")["properties"]["status"]);

            _agent.Post("StopWebJob", "mailer", Continuous);
            Assert.Equal("Stopped", (string)_agent.Json("continuouswebjobs/mailer")["properties"]["status"]);
        }

        [Fact]
        public void StopWebJobTakesUrlEncodedNames()
        {
            // Category and application are sent percent-escaped, so the agent has to decode them
            // before it can find the job.
            var body = new JObject { ["resourceName"] = "queue-listener", ["categoryName"] = Uri.EscapeDataString(Continuous), ["applicationName"] = Uri.EscapeDataString(AppServicesAgent.Application) };
            var reply = _agent.Client.PostAsync(AppServicesAgent.Api + "StopWebJob", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;

            Assert.Equal(200, (int)reply.StatusCode);
            Assert.Equal("Stopped", (string)_agent.Json("continuouswebjobs/queue-listener")["properties"]["status"]);
        }

        [Fact]
        public void DetailsShowTheContinuousJob()
        {
            Assert.Contains("queue-listener.exe", _agent.Get("WebJobDetails", "queue-listener", Continuous));
        }

        [Fact]
        public void SaveConfigurationRefusesASubscriptionWithoutClientSecret()
        {
            // ClientSecret is empty, the case SaveConfiguration must refuse.
            var settings = "{\"Environment\":\"Test\",\"Version\":\"1.1\",\"CultureInfo\":\"en-US\",\"Subscriptions\":[{\"SubscriptionId\":\"22222222-2222-2222-2222-222222222222\",\"ResourceGroup\":\"rg-x\",\"TenantId\":\"t\",\"ClientId\":\"c\",\"ClientSecret\":\"\"}]}";
            // The settings document is sent as one JSON string value, the form in which these
            // endpoints take a configuration.
            var reply = _agent.Client.PostAsync(AppServicesAgent.Api + "SaveConfiguration", new StringContent(new JValue(settings).ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json")).Result;

            Assert.Equal(400, (int)reply.StatusCode);
            Assert.Contains("Client Secret must be set for SubscriptionId: 22222222-2222-2222-2222-222222222222", reply.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ImportConfigurationAnswersARefusedSave()
        {
            var settings = "{\"Environment\":\"Test\",\"Version\":\"1.1\",\"CultureInfo\":\"en-US\",\"Subscriptions\":[{\"SubscriptionId\":\"33333333-3333-3333-3333-333333333333\",\"ResourceGroup\":\"rg-y\",\"TenantId\":\"t\",\"ClientId\":\"c\",\"ClientSecret\":\"\"}]}";
            var reply = _agent.Client.PostAsync(AppServicesAgent.Api + "ImportConfiguration", new StringContent(new JValue(settings).ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json")).Result;

            // The import goes through the same check, so the same empty secret gives 400.
            Assert.Equal(400, (int)reply.StatusCode);
        }
    }
}
