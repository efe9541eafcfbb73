/*
 * Runs the WMQ agent's REST API through AgentHost against a queue manager whose queues the tests
 * stage as files under a temp folder named after the manager: one subfolder per queue and one .msg
 * file per message, with a file's last write time used to age a message. The constructor creates
 * the queue folders, writes wmq.tests.settings.json and then starts the host. Tests fill queues
 * with Fill, call endpoints with AgentHost.Call and parse the JSON answers. xUnit builds a new
 * instance for each test, so each test gets its own random manager name and folder, and Dispose
 * stops the host and deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.Tests;
using CYNOVIK.MonitorAgent.WMQ.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using Xunit;

namespace CYNOVIK.MonitorAgent.WMQ.Tests
{
    /// <summary>
    /// The agent's API served as its host serves it, against a queue manager of the IBM.WMQ
    /// stand-in ({temp}/WMQ/{name}); each test makes its own queue manager and queues.
    /// </summary>
    public class WMQAgentTests : IDisposable
    {
        /// <summary>
        /// "T" plus the first 8 hex digits of a new GUID, e.g. T3f9a0c1e, so one test's queue
        /// folders never meet another's.
        /// </summary>
        private readonly string _manager = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _url = "http://127.0.0.1:9232/WMQ/";
        private readonly AgentHost _host;

        public WMQAgentTests()
        {
            // Only these four queues get folders; SYSTEM.DEAD is configured without one, and this
            // code creates nothing for the Missing manager's NOSUCHQM.
            foreach (var queue in new[] { "OK", "WARNING", "ERROR", "AGED" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, queue));
            }
            // Written before the host is built below. Local takes this instance's manager name, a
            // 1 hour warning span, a 1 day error span and limits 1 and 2 on OK, WARNING and ERROR;
            // the second entry points at NOSUCHQM with no queues.
            File.WriteAllText("wmq.tests.settings.json", @"{
  ""Environment"": ""Test"", ""Debug"": false,
  ""QueueManagers"": [ { ""Name"": ""Local"", ""Server"": ""127.0.0.1"", ""Manager"": """ + _manager + @""", ""Port"": 1414, ""Channel"": ""SVRCONN"", ""FilterSystemEnabled"": true,
    ""WarningTimeSpan"": ""01:00:00"", ""ErrorTimeSpan"": ""1.00:00:00"",
    ""SpecificQueues"": [ { ""Name"": ""OK"", ""EvaluationType"": 1, ""WarningLimit"": 1, ""ErrorLimit"": 2 }, { ""Name"": ""WARNING"", ""EvaluationType"": 1, ""WarningLimit"": 1, ""ErrorLimit"": 2 },
      { ""Name"": ""ERROR"", ""EvaluationType"": 1, ""WarningLimit"": 1, ""ErrorLimit"": 2 }, { ""Name"": ""SYSTEM.DEAD"", ""EvaluationType"": 1 }, { ""Name"": ""AGED"" } ],
    ""ExcludeFilters"": [] },
   { ""Name"": ""Missing"", ""Server"": ""127.0.0.1"", ""Manager"": ""NOSUCHQM"", ""Port"": 1414, ""Channel"": ""SVRCONN"", ""SpecificQueues"": [] } ]
}");
            // DefaultCacheTime is 0; the tests call source again after changing files and expect
            // each answer to show the change.
            IServiceSettings settings = new ServiceSettings { ServiceName = "WMQ", Environment = "Test", DefaultCacheTime = 0 };
            var connection = new ApiConnection(_url, AgentHost.Key);
            // ServiceApi takes the connection and settings by ref, so both are held in locals
            // first.
            var api = new ServiceApi("1.0", ref connection, "tester", ref settings);
            _host = new AgentHost(typeof(IWMQContract), api, _url);
        }

        private string Folder
        {
            get { return Path.Combine(Path.GetTempPath(), "WMQ", _manager); }
        }

        public void Dispose()
        {
            // Stops the host before recursively deleting the manager folder with every queue and
            // message the test left.
            _host.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Names files by index (0000.msg, 0001.msg, ...), so bodies are expected back in the order
        /// given; a second call on the same queue overwrites from 0000 rather than appending.
        /// </summary>
        private void Fill(string queue, params string[] bodies)
        {
            for (var i = 0; i < bodies.Length; i++)
            {
                File.WriteAllText(Path.Combine(Folder, queue, i.ToString("0000") + ".msg"), bodies[i]);
            }
        }

        [Fact]
        public void SourceGivesEachNamedQueueAStatusFromItsDepth()
        {
            // With WarningLimit 1 and ErrorLimit 2, the test expects 2 messages in WARNING to rate
            // 1, 3 in ERROR to rate 2 and empty OK to rate 0.
            Fill("WARNING", "a", "b");
            Fill("ERROR", "a", "b", "c");

            var source = JObject.Parse(AgentHost.Call("GET", _url + "source", null));

            var resources = source["Resources"].ToDictionary(r => (string)r["Name"], r => (int)r["StatusCode"]);
            Assert.Equal(0, resources["OK"]);
            Assert.Equal(1, resources["WARNING"]);
            Assert.Equal(2, resources["ERROR"]);
            // Queue managers are resources too: Local is expected at 0, and Missing, on NOSUCHQM,
            // at 2.
            Assert.Equal(0, resources["Local"]);
            Assert.Equal(2, resources["Missing"]);
            // SYSTEM.DEAD is configured, but with FilterSystemEnabled set it is expected to be
            // left out.
            Assert.False(resources.ContainsKey("SYSTEM.DEAD"));
        }

        [Fact]
        public void SourceGivesWarningAndErrorByTheOldestMessagesAgeAgainstTheQueueManagersTimeSpans()
        {
            Fill("AGED", "a");
            // Select is lazy, so each file time is set and source fetched only when Assert.Equal
            // enumerates, -2 then -30 in order. Against the 1 hour and 1 day spans, a 2 hour old
            // message is expected to rate 1 and a 30 hour old one 2.
            var statuses = new[] { -2, -30 }.Select(hours =>
            {
                File.SetLastWriteTimeUtc(Path.Combine(Folder, "AGED", "0000.msg"), DateTime.UtcNow.AddHours(hours));
                return (int)JObject.Parse(AgentHost.Call("GET", _url + "source", null))["Resources"].Single(r => (string)r["Name"] == "AGED")["StatusCode"];
            });

            Assert.Equal(new[] { 1, 2 }, statuses);
        }

        [Fact]
        public void ListMessagesShowsEveryMessageAndLeavesThem()
        {
            Fill("WARNING", "first order", "second order");

            // applicationName is the queue manager's Name (Local); categoryName is "WMQ Queue"
            // URL-encoded.
            var list = JObject.Parse(AgentHost.Call("GET", _url + "ListMessages?resourceName=WARNING&categoryName=WMQ%20Queue&applicationName=Local&page=1", null));

            var items = list["Collection"]["Items"].Select(i => i["Data"]);
            Assert.Equal(new[] { "first order", "second order" }, items.Select(d => (string)d["Body"]));
            // Depth is carried on each item; here it is 2 because the queue holds two files.
            Assert.Equal(2, (int)items.First()["Depth"]);
            // Listing is expected to browse without consuming: both message files must still
            // exist.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Folder, "WARNING")).Length);
        }

        [Fact]
        public void ListMessagesAnswersAnEmptyQueueNameAsAnUnknownObject()
        {
            var answer = JObject.Parse(AgentHost.Call("GET", _url + "ListMessages?resourceName=&categoryName=WMQ%20Queue&applicationName=Local&page=1", null, true));

            // An empty resourceName is expected to give an error answer whose message contains
            // MQRC 2085.
            Assert.Contains("MQRC 2085", (string)answer["Collection"]["Error"]["Message"]);
        }

        [Fact]
        public void SavedThresholdsAreUsedAndABadTimeSpanIsRefused()
        {
            Fill("WARNING", "a", "b");
            var settings = JObject.Parse(File.ReadAllText("wmq.tests.settings.json"));
            // Index 1 of SpecificQueues is WARNING; raising its limits to 5 and 10 should make its
            // 2 messages rate 0.
            settings["QueueManagers"][0]["SpecificQueues"][1]["WarningLimit"] = 5;
            settings["QueueManagers"][0]["SpecificQueues"][1]["ErrorLimit"] = 10;
            // Serializing the ToString result posts the settings as a JSON string literal, i.e.
            // JSON encoded twice.
            AgentHost.Call("POST", _url + "SaveConfiguration", JsonConvert.SerializeObject(settings.ToString()));

            var source = JObject.Parse(AgentHost.Call("GET", _url + "source", null));
            Assert.Equal(0, (int)source["Resources"].Single(r => (string)r["Name"] == "WARNING")["StatusCode"]);

            // "soon" can't convert to TimeSpan, so this save is expected to fail and the file to
            // keep WarningLimit 5 from the first save.
            settings["QueueManagers"][0]["SpecificQueues"][1]["WarningTimeSpan"] = "soon";
            var refused = JObject.Parse(AgentHost.Call("POST", _url + "SaveConfiguration", JsonConvert.SerializeObject(settings.ToString()), true));
            Assert.Contains("Error converting value \"soon\" to type 'System.TimeSpan'", (string)refused["Collection"]["Error"]["Message"]);
            Assert.Equal(5, (int)JObject.Parse(File.ReadAllText("wmq.tests.settings.json"))["QueueManagers"][0]["SpecificQueues"][1]["WarningLimit"]);
        }

        [Fact]
        public void ConfigurationHoldsTheSettingsAndTheQueueManagerForm()
        {
            var configuration = JObject.Parse(AgentHost.Call("GET", _url + "Configuration", null));

            // Configuration answers with a single item whose Settings is the settings file as a
            // JSON string and whose Schema text mentions QueueManagers.
            var data = configuration["Collection"]["Items"].Single()["Data"];
            Assert.Equal(_manager, (string)JObject.Parse((string)data["Settings"])["QueueManagers"][0]["Manager"]);
            Assert.Contains("QueueManagers", (string)data["Schema"]);
        }
    }
}
