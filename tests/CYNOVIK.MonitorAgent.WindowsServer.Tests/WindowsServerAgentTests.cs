using System;
using System.IO;
using System.Linq;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CYNOVIK.MonitorAgent.WindowsServer.Tests
{
    /// <summary>
    /// The agent started as its host starts it, on settings of our own, and called over its REST API.
    /// </summary>
    [Collection("WindowsHost folder")]
    public class WindowsServerAgentTests : IDisposable
    {
        private const string SettingsFile = "windowsserver.tests.settings.json";
        /// <summary>
        /// The CPU limits are 101 for both warning and error; the source test expects CPU Overall
        /// at status 0.
        /// </summary>
        private const string Settings = "{\"Environment\":\"Test\",\"Version\":\"1.8\",\"CultureInfo\":\"en-US\",\"WindowsServers\":[{\"Enabled\":true,\"Name\":\"Here\",\"Address\":\"127.0.0.1\"," +
            "\"FreeDisk\":{\"EvaluationType\":2,\"WarningLimit\":10,\"ErrorLimit\":5},\"FreeDiskSpecifics\":[],\"FreeMemory\":{\"EvaluationType\":2,\"WarningLimit\":10,\"ErrorLimit\":5}," +
            "\"CpuUsageLimitOverall\":{\"Enabled\":true,\"Duration\":120,\"WarningLimit\":101,\"ErrorLimit\":101},\"CpuUsageLimitCores\":{\"Enabled\":false},\"NetworkUsageLimit\":{\"Enabled\":false}," +
            "\"WindowsServicesOptions\":{\"Enabled\":false},\"WindowsScheduledTaskOptions\":{\"Enabled\":false},\"EventLogOptions\":[],\"PingOptions\":[]}]}";

        /// <summary>
        /// Exists only to reach the host's protected OnStop.
        /// </summary>
        private class Host : WindowsServerHost.WindowsServerHost
        {
            public void Stop() => OnStop();
        }

        private readonly Host _host;
        private readonly AgentClient _client;

        public WindowsServerAgentTests()
        {
            File.WriteAllText(SettingsFile, Settings);
            _host = new Host();
            _host.Init();
            // Takes the piece after the first colon of the first "Authentication Key" line,
            // trimmed.
            var key = File.ReadAllLines("README.txt").First(l => l.StartsWith("Authentication Key")).Split(':')[1].Trim();
            _client = new AgentClient("http://127.0.0.1:9460/WindowsServer/", key);
        }

        public void Dispose()
        {
            _host.Stop();
        }

        [Fact]
        public void Source_reports_the_server_with_its_memory_and_cpu()
        {
            JArray resources = null;
            // Up to 40 tries 500 ms apart, about 20 s, until a Memory resource appears; the
            // assertions then run on the last answer.
            for (var i = 0; i < 40 && (resources == null || !resources.Any(r => (string)r["Name"] == "Memory")); i++)
            {
                System.Threading.Thread.Sleep(500);
                resources = (JArray)_client.Get("source")["Resources"];
            }

            Assert.Contains(resources, r => (string)r["Name"] == "Memory" && (int)r["CategoryId"] == 5);
            Assert.Contains(resources, r => (string)r["Name"] == "CPU Overall" && (int)r["StatusCode"] == 0);
            Assert.Contains(resources, r => (string)r["Name"] == "Here" && (int)r["CategoryId"] == 10);
        }

        [Fact]
        public void Saving_a_configuration_without_environment_is_refused_and_keeps_the_file()
        {
            // Blanks only the Environment value; the refusal comes back as an item's Message, not
            // as an error.
            var answer = _client.Post("SaveConfiguration", Settings.Replace("\"Environment\":\"Test\"", "\"Environment\":\"\""));

            Assert.Equal("Environment is required", (string)answer["Collection"]["Items"][0]["Data"]["Message"]);
            // The export still carries "Test", so the refused save left the settings file
            // unchanged.
            Assert.Contains("\"Test\"", (string)_client.Get("exportconfiguration")["Collection"]["Items"][0]["Data"]);
        }
    }
}
