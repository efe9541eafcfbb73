/*
 * Starts the performance counter agent host on a settings file written to the working directory
 * and calls its REST API through AgentClient with the host's own key. xUnit builds a new instance
 * for every test, so each test writes fresh settings, starts its own host and stops it in Dispose.
 * Tests that rewrite the file after Init expect the next request to be answered from the new
 * settings.
 */
using System;
using System.IO;
using System.Linq;
using CYNOVIK.MonitorAgent.PerformanceCounterHost;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CYNOVIK.MonitorAgent.PerformanceCounter.Tests
{
    /// <summary>
    /// The agent started as its host starts it, on settings of our own, and called over its REST API.
    /// </summary>
    public class PerformanceCounterAgentTests : IDisposable
    {
        private const string SettingsFile = "performancecounter.tests.settings.xml";

        /// <summary>
        /// Each counter's rules force one outcome, matching the order {0, 1, 2, 5} asserted below.
        /// Free memory is above 0, so Stable "gt 0" holds, giving 0. Total memory fails Stable "lt
        /// 0" and meets Warning "gt 0", giving 1. Processor time meets both Warning and Error "gteq
        /// 0", and the test expects 2. The counter on "otherhost" is expected to give 5.
        /// </summary>
        private const string Settings =
            "<PerformanceCounters><Source URL=\"Api/v1\"><Machine Name=\".\" Description=\"here\">" +
            "<Category Name=\"Mono Memory\" Description=\"memory\">" +
            "<Counter Name=\"Available Physical Memory\" Description=\"ok\" Stable=\"gt 0\" Error=\"eq 0\" />" +
            "<Counter Name=\"Total Physical Memory\" Description=\"warning\" Stable=\"lt 0\" Warning=\"gt 0\" Error=\"lt 0\" />" +
            "</Category><Category Name=\"Processor\" Description=\"cpu\">" +
            "<Counter Name=\"% Processor Time\" Instance=\"_Total\" Description=\"error\" Stable=\"lt 0\" Warning=\"gteq 0\" Error=\"gteq 0\" />" +
            "</Category></Machine>" +
            "<Machine Name=\"otherhost\" Description=\"remote\"><Category Name=\"Processor\" Description=\"cpu\">" +
            "<Counter Name=\"% Processor Time\" Instance=\"_Total\" Description=\"unreadable\" Stable=\"lt 90\" Error=\"gteq 99\" />" +
            "</Category></Machine></Source></PerformanceCounters>";

        private class Host : PerformanceCounterHost.PerformanceCounterHost
        {
            /// <summary>
            /// Reads the key from the host's protected connection, so the client sends the key this
            /// host instance was started with.
            /// </summary>
            public string Key => _apiConnection.XApiKey.ToString();

            /// <summary>
            /// Exposes the protected OnStop so Dispose can shut the host down.
            /// </summary>
            public void Stop() => OnStop();
        }

        private readonly Host _host;
        private readonly AgentClient _client;

        public PerformanceCounterAgentTests()
        {
            // Written before Init so the host starts on these settings, not on whatever an earlier
            // test left in the file.
            File.WriteAllText(SettingsFile, Settings);
            _host = new Host();
            _host.Init();
            // The path ends in Api/v1, the Source URL given in the settings.
            _client = new AgentClient("http://127.0.0.1:9311/Api/v1", _host.Key);
        }

        public void Dispose()
        {
            _host.Stop();
        }

        [Fact]
        public void SourceRatesEachCounterByItsRules()
        {
            var resources = (JArray)_client.Get("source")["Resources"];

            Assert.Equal(new[] { 0, 1, 2, 5 }, resources.Select(r => (int)r["StatusCode"]).ToArray());
            Assert.True(float.Parse((string)resources[0]["LogText"]) > 0);
            // The fourth row is the remote machine's counter, and its failure text names the
            // machine.
            Assert.Contains("Machine 'otherhost'", (string)resources[3]["LogText"]);
        }

        [Fact]
        public void SourceKeepsCountersWithoutDescriptions()
        {
            File.WriteAllText(SettingsFile, "<PerformanceCounters><Source URL=\"Api/v1\"><Machine Name=\".\"><Category Name=\"Mono Memory\">" +
                "<Counter Name=\"Available Physical Memory\" Stable=\"gt 0\" Error=\"eq 0\" /></Category></Machine></Source></PerformanceCounters>");

            var resources = (JArray)_client.Get("source")["Resources"];

            Assert.Equal(new[] { 0 }, resources.Select(r => (int)r["StatusCode"]).ToArray());
        }

        [Fact]
        public void RateCounterIsReadFromItsSecondSample()
        {
            // A reading of exactly 0 would meet Error "eq 0", so the expected status 0 shows that
            // the agent returned a value above zero.
            File.WriteAllText(SettingsFile, "<PerformanceCounters><Source URL=\"Api/v1\"><Machine Name=\".\"><Category Name=\"Processor\">" +
                "<Counter Name=\"% Processor Time\" Instance=\"_Total\" Stable=\"gt 0\" Error=\"eq 0\" /></Category></Machine></Source></PerformanceCounters>");
            // Keeps a processor busy while the agent reads the counter.
            var end = DateTime.Now.AddSeconds(3);
            System.Threading.Tasks.Task.Run(() => { while (DateTime.Now < end) { } });

            var resources = (JArray)_client.Get("source")["Resources"];

            Assert.Equal(new[] { 0 }, resources.Select(r => (int)r["StatusCode"]).ToArray());
        }

        [Fact]
        public void SavedConfigurationIsServedAndExported()
        {
            var changed = Settings.Replace("Description=\"here\"", "Description=\"saved\"");

            // The payload is serialized twice. The inner call gives JSON text such as
            // {"Environment":"Test","Settings":"..."}, and the outer call wraps that text in a
            // JSON string literal, which is the body sent to SaveConfiguration.
            var saved = _client.Post("SaveConfiguration", JsonConvert.SerializeObject(JsonConvert.SerializeObject(new { Environment = "Test", Settings = changed })));

            Assert.Equal(changed, File.ReadAllText(SettingsFile));
            Assert.Contains("saved", (string)saved["Collection"]["Items"][0]["Data"]["Settings"]);
            // Data comes back as JSON text, so it is parsed a second time to reach Settings.
            Assert.Equal(changed, (string)JObject.Parse((string)_client.Get("exportconfiguration")["Collection"]["Items"][0]["Data"])["Settings"]);
            // "\"not json\"" is a valid JSON string whose content is not a settings object, and
            // the response carries error code "500".
            Assert.Equal("500", (string)_client.Post("SaveConfiguration", "\"not json\"")["Collection"]["Error"]["Code"]);
        }
    }
}
