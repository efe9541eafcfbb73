/*
 * Runs the Message Queue agent against a local ActiveMQ broker and MSMQ, with the agent served by
 * AgentHost at a local HTTP address. Each test instance takes a random eight-character prefix. The
 * constructor writes a settings file in which the ActiveMQ exclude filter drops every queue whose
 * name does not start with the prefix and the MSMQ server is named by the prefix, so tests do not
 * see each other's queues. ActiveMQ queues are filled over STOMP by Fill and read through Query.
 * MSMQ queues are created as folders under the prefix's machine directory and filled through the
 * agent's PostMessage by Post, then read through Msmq. Answers are unwrapped at
 * Collection.Items[0].Data, and downloads arrive Base64 encoded and gzip compressed, which Gunzip
 * undoes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.Contracts;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using Xunit;

namespace CYNOVIK.MonitorAgent.MessageQueue.Tests
{
    /// <summary>
    /// The Message Queue agent's API served as its host serves it, against the ActiveMQ broker on
    /// 127.0.0.1 (STOMP on :61613 with the statistics plug-in) and the MSMQ stand-in, where each
    /// test's MSMQ server is a machine of its own name; each test fills its own queues.
    /// </summary>
    public class MessageQueueAgentTests : IDisposable
    {
        /// <summary>
        /// Already URL-escaped for query strings; the settings file names the broker with a plain
        /// space.
        /// </summary>
        private const string Broker = "Local%20ActiveMQ";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own prefix for queue
        /// names and for the MSMQ machine folder.
        /// </summary>
        private readonly string _prefix = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _url = "http://127.0.0.1:9211/MessageQueue/";
        private readonly AgentHost _host;

        public MessageQueueAgentTests()
        {
            // Rewritten for every test with the prefix built in. ActiveMQ defaults are warning at
            // 2 messages and error at 4, by age 1 hour and 1 day, and the queue <prefix>.old
            // lowers the ages to 1 and 2 seconds. The negative lookahead ^(?!prefix) matches, and
            // so excludes, every other queue. MSMQ adds warning and error quotas of 60 and 80
            // percent; private$\big has EvaluationType 1 with no limits of its own, and
            // private$\quota repeats the default limits.
            File.WriteAllText("messagequeue.tests.settings.json", @"{
  ""Environment"": ""Test"", ""Debug"": false, ""Version"": ""1.5"", ""CultureInfo"": ""en-US"",
  ""ActiveMQs"": [ { ""Name"": ""Local ActiveMQ"", ""ConnectionString"": ""tcp://127.0.0.1:61616"", ""Enabled"": true,
    ""WarningLimit"": 2, ""ErrorLimit"": 4, ""WarningTimeSpan"": ""01:00:00"", ""ErrorTimeSpan"": ""1.00:00:00"",
    ""SpecificQueues"": [ { ""Name"": """ + _prefix + @".old"", ""WarningLimit"": 2, ""ErrorLimit"": 4, ""WarningTimeSpan"": ""00:00:01"", ""ErrorTimeSpan"": ""00:00:02"" } ],
    ""ExcludeFilters"": [ { ""Filter"": ""^(?!" + _prefix + @")"" } ] } ],
  ""MSMQs"": [ { ""Name"": """ + _prefix + @""", ""ConnectionString"": """ + _prefix + @""", ""ListPrivateQueues"": true, ""ListSystemQueues"": true, ""Enabled"": true,
    ""WarningLimit"": 2, ""ErrorLimit"": 4, ""WarningTimeSpan"": ""01:00:00"", ""ErrorTimeSpan"": ""1.00:00:00"", ""WarningQuota"": 60, ""ErrorQuota"": 80,
    ""SpecificQueues"": [ { ""Name"": ""private$\\big"", ""EvaluationType"": 1 },
      { ""Name"": ""private$\\quota"", ""EvaluationType"": 1, ""WarningLimit"": 2, ""ErrorLimit"": 4, ""WarningTimeSpan"": ""01:00:00"", ""ErrorTimeSpan"": ""1.00:00:00"", ""WarningQuota"": 60, ""ErrorQuota"": 80 } ], ""ExcludeFilters"": [] } ],
  ""ServiceBuses"": []
}");
            IServiceSettings settings = new ServiceSettings { ServiceName = "Message Queue", Environment = "Test", DefaultCacheTime = 0 };
            var connection = new ApiConnection(_url, AgentHost.Key);
            // ServiceApi takes both the connection and the settings by ref.
            _host = new AgentHost(typeof(IMessageQueueContract), new ServiceApi("1.0", ref connection, "tester", ref settings), _url);
        }

        public void Dispose()
        {
            _host.Dispose();
            // The MSMQ folder exists only if the test posted to or created a queue there.
            if (Directory.Exists(MsmqMachine))
                Directory.Delete(MsmqMachine, true);
        }

        private void Fill(string queue, int count)
        {
            // Connects without credentials and sends count messages with bodies 'message 0' onward
            // to /queue/<prefix>.<queue>. Each send asks for a receipt, and the loop reads one
            // frame before the next send, so every message has reached the broker when Fill
            // returns.
            using (var stomp = new StompConnection("127.0.0.1", 61613, null, null))
            {
                for (var i = 0; i < count; i++)
                {
                    stomp.Send("SEND", new Dictionary<string, string> { { "destination", "/queue/" + _prefix + "." + queue }, { "receipt", "r" + i } }, "message " + i);
                    stomp.ReadFrame();
                }
            }
        }

        private string Query(string operation, string queue, string more = "")
        {
            // more is appended as it stands, so the caller must begin it with '&' and escape its
            // values.
            return AgentHost.Call("GET", _url + operation + "?resourceName=" + _prefix + "." + queue + "&categoryName=ActiveMQ%20Queue&applicationName=" + Broker + more, null);
        }

        [Fact]
        public void SourceGivesEachQueueAStatusFromDepthAndAge()
        {
            // With limits of 2 and 4, one message grades OK, three give a warning and five give an
            // error. The single message in old is graded by its own 1 s and 2 s age limits
            // instead.
            Fill("ok", 1);
            Fill("warning", 3);
            Fill("error", 5);
            Fill("old", 1);
            // The 2.5-second wait lets the message in old pass its 2-second error age.
            System.Threading.Thread.Sleep(2500);

            // ToDictionary throws if two resources share a name.
            var resources = JObject.Parse(AgentHost.Call("GET", _url + "source", null))["Resources"]
                .ToDictionary(r => (string)r["Name"], r => (int)r["StatusCode"]);

            Assert.Equal(0, resources[_prefix + ".ok"]);
            Assert.Equal(1, resources[_prefix + ".warning"]);
            Assert.Equal(2, resources[_prefix + ".error"]);
            Assert.Equal(2, resources[_prefix + ".old"]);
        }

        [Fact]
        public void MessagesAreListedAndDownloaded()
        {
            Fill("list", 3);

            var list = JObject.Parse(Query("ListMessages", "list", "&page=1"))["Collection"]["Items"][0]["Data"];
            Assert.Equal(3, (int)list["Pagination"]["TotalNumberOfItemsAvailable"]);
            // Messages[0] is the first message sent, as the 'message 0' body of its download
            // confirms.
            var id = (string)list["Messages"][0]["MessageId"];

            var one = Download(id);
            Assert.Equal("message 0", Encoding.UTF8.GetString(Gunzip(one)));

            // An empty identifier downloads every message in the queue as one zip, wrapped in gzip
            // like a single message.
            using (var zip = new ZipArchive(new MemoryStream(Gunzip(Download("")))))
                Assert.Equal(3, zip.Entries.Count);
        }

        private byte[] Download(string identifier)
        {
            // The identifier, encoding and formatter travel together as one URL-encoded JSON
            // object in the identifier parameter; the anonymous type's property names become the
            // lowercase JSON keys.
            var properties = WebUtility.UrlEncode(JsonConvert.SerializeObject(new { identifier, encoding = "UTF-8", formatterName = "" }));
            // Always downloads from the queue named list, the one MessagesAreListedAndDownloaded
            // fills.
            var file = JObject.Parse(Query("DownloadMessage", "list", "&identifier=" + properties))["Collection"]["Items"][0]["Data"];
            return Convert.FromBase64String((string)file["Content"]);
        }

        private static byte[] Gunzip(byte[] content)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress))
                    gzip.CopyTo(output);
                // ToArray is called after the inner using has closed the gzip stream, once the
                // whole body has been copied.
                return output.ToArray();
            }
        }

        [Fact]
        public void SavedThresholdsAreEditedAndABadTimeSpanIsRefused()
        {
            // {0} is replaced with string.Replace rather than string.Format, because the JSON's
            // own braces would break Format.
            var body = "{\"resourceName\":\"" + _prefix + ".orders\",\"categoryName\":\"ActiveMQ Queue\",\"applicationName\":\"Local ActiveMQ\",\"description\":\"Orders\",\"evaluationType\":0," +
                       "\"warningTimeSpan\":\"{0}\",\"errorTimeSpan\":\"01:00:00\",\"warningLimit\":10,\"errorLimit\":20,\"warningQuota\":0,\"errorQuota\":0}";
            var saved = JObject.Parse(AgentHost.Call("POST", _url + "SaveSpecificQueue", body.Replace("{0}", "00:10:00")));
            Assert.True((bool)saved["Collection"]["Items"][0]["Data"]["StatusOk"]);

            var edit = JObject.Parse(Query("Edit", "orders"))["Collection"]["Items"][0]["Data"];
            // useDefault turns false once the queue has saved thresholds of its own.
            Assert.False((bool)edit["useDefault"]);
            Assert.Equal(20, (int)edit["individual"]["errorLimit"]);
            Assert.Equal("00:10:00", (string)edit["individual"]["warningTimeSpan"]);

            var refused = JObject.Parse(AgentHost.Call("POST", _url + "SaveSpecificQueue", body.Replace("{0}", "ten minutes"), true));
            // A warning span that does not parse as a TimeSpan is refused with an error message
            // naming the category and queue.
            Assert.StartsWith("Failed to save 'ActiveMQ Queue' configuration '" + _prefix + ".orders'.", (string)refused["Collection"]["Error"]["Message"]);
        }

        [Fact]
        public void ConfigurationIsReadSavedExportedAndImported()
        {
            var configuration = JObject.Parse(AgentHost.Call("GET", _url + "Configuration", null))["Collection"]["Items"][0]["Data"];
            var settings = JObject.Parse((string)configuration["Settings"]);
            Assert.Contains("ActiveMQs", (string)configuration["Schema"]);

            settings["Environment"] = "Prod";
            // SaveConfiguration takes the settings as a JSON string literal, hence the JValue
            // wrapping around the serialized object.
            AgentHost.Call("POST", _url + "SaveConfiguration", new JValue(settings.ToString()).ToString());
            Assert.Equal("Prod", (string)JObject.Parse(File.ReadAllText("messagequeue.tests.settings.json"))["Environment"]);

            // The exported data is itself a JSON string and needs a second parse.
            var imported = JObject.Parse((string)JObject.Parse(AgentHost.Call("GET", _url + "exportconfiguration", null))["Collection"]["Items"][0]["Data"]);
            imported["Environment"] = "QA";
            AgentHost.Call("POST", _url + "ImportConfiguration", new JValue(imported.ToString()).ToString());
            Assert.Equal("QA", (string)JObject.Parse(File.ReadAllText("messagequeue.tests.settings.json"))["Environment"]);
        }
    
        /// <summary>
        /// Directory that serves as the MSMQ server named by the prefix; private queues are
        /// subfolders of private$, and system queues are folders such as SYSTEM$;DEADLETTER.
        /// </summary>
        private string MsmqMachine => Path.Combine(Path.GetTempPath(), "MSMQ", _prefix);

        /// <summary>
        /// Makes the private queue in the MSMQ stand-in and posts the bodies to it through the agent.
        /// </summary>
        private void Post(string queue, bool transactional, params string[] bodies)
        {
            var folder = Path.Combine(MsmqMachine, "private$", queue);
            Directory.CreateDirectory(folder);
            // Each queue gets a queue.json with its transactional flag and a MaximumQueueSize of
            // 1, which the quota test later raises to 1024.
            File.WriteAllText(Path.Combine(folder, "queue.json"), JsonConvert.SerializeObject(new { Transactional = transactional, MaximumQueueSize = 1 }));
            foreach (var body in bodies)
            {
                // The body is sent as UTF-8 bytes with NoneMessageFormatter. This object is
                // serialized on its own and passed as the data string of the outer request.
                var message = new { server = _prefix, queueName = "private$\\" + queue, label = "order", message = Encoding.UTF8.GetBytes(body), isTransactional = transactional, formatterName = "NoneMessageFormatter", encoding = "UTF-8" };
                // Here resourceName is the bare queue name, while the queries use private$\name.
                var posted = JObject.Parse(AgentHost.Call("POST", _url + "PostMessage", JsonConvert.SerializeObject(new { resourceName = queue, categoryName = "MSMQ Private Queue", applicationName = _prefix, data = JsonConvert.SerializeObject(message) })));
                Assert.True((bool)posted["Collection"]["Items"][0]["Data"]["StatusOk"]);
            }
        }

        private JToken Msmq(string operation, string queue, string more = "")
        {
            // The backslash in private$\name is URL-encoded; more is appended as it stands.
            var answer = AgentHost.Call("GET", _url + operation + "?resourceName=" + WebUtility.UrlEncode("private$\\" + queue) + "&categoryName=MSMQ%20Private%20Queue&applicationName=" + _prefix + more, null);
            return JObject.Parse(answer)["Collection"]["Items"][0]["Data"];
        }

        [Fact]
        public void MsmqSourceGivesEachQueueAStatusFromDepthAgeAndQuota()
        {
            Post("ok", false, "1");
            Post("warning", false, "1", "2", "3");
            Post("error", false, "1", "2", "3", "4", "5");
            Post("old", false, "1");
            var old = Directory.GetFiles(Path.Combine(MsmqMachine, "private$", "old"), "*.message").Single();
            // Every occurrence of the current year followed by '-' in the stored message is
            // changed to the year before, which pushes its age past the one-day error span.
            File.WriteAllText(old, File.ReadAllText(old).Replace(DateTime.Now.Year + "-", DateTime.Now.Year - 1 + "-"));
            Post("big", false, new string('x', 900 * 1024));

            var resources = JObject.Parse(AgentHost.Call("GET", _url + "source", null))["Resources"]
                .Where(r => (int)r["ApplicationId"] == 2).ToDictionary(r => (string)r["Name"], r => r);

            Assert.Equal(0, (int)resources[_prefix]["StatusCode"]);
            Assert.Equal(0, (int)resources["Dead-letter"]["StatusCode"]);
            Assert.Equal(0, (int)resources["private$\\ok"]["StatusCode"]);
            Assert.Equal(1, (int)resources["private$\\warning"]["StatusCode"]);
            Assert.Equal(2, (int)resources["private$\\error"]["StatusCode"]);
            Assert.Equal(2, (int)resources["private$\\old"]["StatusCode"]);
            // big is rated Error by its age and depth (its limits are 0); its size above the quota does not lower that.
            Assert.Equal(2, (int)resources["private$\\big"]["StatusCode"]);
            Assert.DoesNotContain("Quota exceeded", (string)resources["private$\\big"]["LogText"]);
        }

        [Fact]
        public void MsmqQuotaIsTheQueueSizeAgainstItsMaximumInKilobytes()
        {
            // The queue holds about 900 KB. After MaximumQueueSize is raised to 1024 KB, that is
            // roughly 88 percent, above the 80 percent error quota, while its single message stays
            // under the depth limits.
            Post("quota", false, new string('x', 900 * 1024));
            File.WriteAllText(Path.Combine(MsmqMachine, "private$", "quota", "queue.json"), "{\"MaximumQueueSize\":1024}");

            var quota = JObject.Parse(AgentHost.Call("GET", _url + "source", null))["Resources"].Single(r => (string)r["Name"] == "private$\\quota");
            Assert.Equal("Quota exceeded, the allocated size is above the configured error threshold", (string)quota["LogText"]);
        }

        [Fact]
        public void MsmqMessagesArePostedListedDownloadedDeletedAndPurgedAndTheSystemQueuesDownloadAndPurge()
        {
            Post("orders", true, "first", "second", "third");

            var list = Msmq("ListMessages", "orders", "&page=1");
            // The queue was created transactional, and the listing reports it as such.
            Assert.True((bool)list["IsTransactional"]);
            Assert.Equal(3, (int)list["Pagination"]["TotalNumberOfItemsAvailable"]);
            var id = (string)list["Messages"][0]["MessageId"];

            var properties = WebUtility.UrlEncode("{\"identifier\":\"" + id + "\",\"encoding\":\"UTF-8\",\"formatterName\":\"NoneMessageFormatter\"}");
            var file = Msmq("DownloadMessage", "orders", "&identifier=" + properties);
            Assert.Equal("first", Encoding.UTF8.GetString(Gunzip(Convert.FromBase64String((string)file["Content"]))));

            // DeleteMessages takes the identifiers as a JSON array inside the data string.
            var body = new { resourceName = "private$\\orders", categoryName = "MSMQ Private Queue", applicationName = _prefix, data = JsonConvert.SerializeObject(new[] { id }) };
            AgentHost.Call("POST", _url + "DeleteMessages", JsonConvert.SerializeObject(body));
            Assert.Equal(2, (int)Msmq("ListMessages", "orders", "&page=1")["Pagination"]["TotalNumberOfItemsAvailable"]);

            // The system queues are built by hand: Dead-letter and Journal each get a copy of one
            // message that remains in orders.
            var dead = Directory.CreateDirectory(Path.Combine(MsmqMachine, "SYSTEM$;DEADLETTER")).FullName;
            File.Copy(Directory.GetFiles(Path.Combine(MsmqMachine, "private$", "orders"), "*.message")[0], Path.Combine(dead, "1.message"));
            File.Copy(Path.Combine(dead, "1.message"), Path.Combine(Directory.CreateDirectory(Path.Combine(MsmqMachine, "SYSTEM$;JOURNAL")).FullName, "1.message"));
            // An empty identifier asks for every message in the queue.
            var all = WebUtility.UrlEncode("{\"identifier\":\"\",\"encoding\":\"UTF-8\",\"formatterName\":\"NoneMessageFormatter\"}");
            var journal = JObject.Parse(AgentHost.Call("GET", _url + "DownloadMessage?resourceName=Journal&categoryName=MSMQ%20System%20Queue&applicationName=" + _prefix + "&identifier=" + all, null));
            // Journal holds exactly one file, so its zip has a single entry.
            using (var zip = new ZipArchive(new MemoryStream(Gunzip(Convert.FromBase64String((string)journal["Collection"]["Items"][0]["Data"]["Content"])))))
                Assert.Single(zip.Entries);
            // Purge reuses the request's names, including private$\orders as the resource, and
            // empties the queue.
            AgentHost.Call("POST", _url + "Purge", JsonConvert.SerializeObject(new { body.resourceName, body.categoryName, body.applicationName }));
            Assert.Equal(0, (int)Msmq("ListMessages", "orders", "&page=1")["Pagination"]["TotalNumberOfItemsAvailable"]);

            AgentHost.Call("POST", _url + "Purge", JsonConvert.SerializeObject(new { resourceName = "Dead-letter", categoryName = "MSMQ System Queue", body.applicationName }));
            // Purging Dead-letter removes the message files from its folder.
            Assert.Empty(Directory.GetFiles(dead, "*.message"));

            var xml = new { server = _prefix, queueName = "private$\\orders", label = "order", message = Encoding.UTF8.GetBytes("fourth"), isTransactional = true, formatterName = "XmlMessageFormatter", encoding = "UTF-16" };
            AgentHost.Call("POST", _url + "PostMessage", JsonConvert.SerializeObject(new { resourceName = "orders", body.categoryName, body.applicationName, data = JsonConvert.SerializeObject(xml) }));
            // The queue was purged, so Messages[0] is the one XML message just posted.
            id = (string)Msmq("ListMessages", "orders", "&page=1")["Messages"][0]["MessageId"];
            file = Msmq("DownloadMessage", "orders", "&identifier=" + WebUtility.UrlEncode("{\"identifier\":\"" + id + "\",\"encoding\":\"UTF-16\",\"formatterName\":\"XmlMessageFormatter\"}"));
            // Read back with the same UTF-16 encoding and XmlMessageFormatter, the body shows the
            // text inside a string element.
            Assert.Contains("<string>fourth</string>", Encoding.Unicode.GetString(Gunzip(Convert.FromBase64String((string)file["Content"]))));
        }

        [Fact]
        public void MsmqQueueAndServerDetailsAreRead()
        {
            Post("details", false, "one", "two");
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\MSMQ\Parameters\MachineCache"))
                key.SetValue("MachineQuota", 2048);

            var details = Msmq("ActionQueueDetails", "details");
            Assert.Equal(2, (int)details["MsmqDepth"]);
            Assert.Equal("DIRECT=OS:" + _prefix + "\\private$\\details", (string)details["MsmqFormatName"]);
            // Reports the MaximumQueueSize of 1 written to queue.json by Post.
            Assert.Equal("1", (string)details["MaximumQueueSize"]);

            var server = JObject.Parse(AgentHost.Call("GET", _url + "Details?resourceName=" + _prefix + "&categoryName=MSMQ&applicationName=" + _prefix, null));
            var quota = server["Collection"]["Items"][0]["Data"]["Value"].First(v => (string)v["Label"] == "Limit message storage to (KB)");
            // The server's details list the registry quota as the message storage limit in KB.
            Assert.Equal(2048, (int)quota["Value"]);
        }
    
        [Fact]
        public void MsmqThresholdsAreSavedAndEditedAndUsedAndABadTimeSpanIsRefused()
        {
            Post("orders", false, "1", "2", "3");
            var body = "{\"resourceName\":\"private$\\\\orders\",\"categoryName\":\"MSMQ Private Queue\",\"applicationName\":\"" + _prefix + "\",\"description\":\"Orders\",\"evaluationType\":1," +
                       "\"warningTimeSpan\":\"{0}\",\"errorTimeSpan\":\"01:00:00\",\"warningLimit\":10,\"errorLimit\":20,\"warningQuota\":50,\"errorQuota\":70}";
            // The bad span is refused before any thresholds for the queue are saved.
            var refused = JObject.Parse(AgentHost.Call("POST", _url + "SaveSpecificQueue", body.Replace("{0}", "ten minutes"), true));
            Assert.StartsWith("Failed to save 'MSMQ Private Queue' configuration 'private$\\orders'.", (string)refused["Collection"]["Error"]["Message"]);

            AgentHost.Call("POST", _url + "SaveSpecificQueue", body.Replace("{0}", "00:10:00"));
            var edit = Msmq("Edit", "orders");
            Assert.False((bool)edit["useDefault"]);
            Assert.Equal(70, (int)edit["individual"]["errorQuota"]);
            Assert.Equal("00:10:00", (string)edit["individual"]["warningTimeSpan"]);
            var resources = JObject.Parse(AgentHost.Call("GET", _url + "source", null))["Resources"];
            // Three messages stay under the saved limits of 10 and 20 and grade OK, where the
            // defaults of 2 and 4 would give a warning.
            Assert.Equal(0, (int)resources.Single(r => (string)r["Name"] == "private$\\orders")["StatusCode"]);
        }
    }
}
