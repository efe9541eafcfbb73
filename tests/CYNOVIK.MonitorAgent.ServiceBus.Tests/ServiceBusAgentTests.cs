/*
 * Hosts the Message Queue contract for Service Bus at port 9216 on a settings file with one
 * Service Bus. An AzureManagementServer on port 9215 serves copied data, and a folder under the
 * temp path serves as the namespace. That server and the folder are static and last the whole run,
 * while the constructor rewrites the settings and builds a new AgentHost for each test, disposed
 * after it. Fill lays each queue out as a subfolder with message files under "messages", an
 * optional queue.json of properties, and a $DeadLetterQueue subfolder. The folder is not emptied
 * between tests, so each test uses queue names of its own.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using AzureManagementApi;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.MessageQueue.Contracts;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using VALRITO.Models.Generic.File;
using Xunit;

namespace CYNOVIK.MonitorAgent.ServiceBus.Tests
{
    /// <summary>
    /// The Service Bus agent (the Message Queue agent's Service Bus branch) served as its host serves
    /// it, with the Azure management stand-in as Azure and the Service Bus stand-in's folder as the
    /// namespace (orders-bus of the stand-in's data, under a name of the run's own); each test fills
    /// the queues it reads.
    /// </summary>
    public class ServiceBusAgentTests : IDisposable
    {
        private const string Url = "http://127.0.0.1:9216/ServiceBus/";
        /// <summary>
        /// "t" plus the first eight hex digits of a new GUID, such as "t3f9a1c2b", so separate runs
        /// never share a namespace.
        /// </summary>
        private static readonly string _name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private static readonly string _namespace = Path.Combine(Path.GetTempPath(), "ServiceBus", _name + ".servicebus.windows.net");
        /// <summary>
        /// Static initializers run in text order, so _name and _namespace are already set when
        /// StartAzure reads _name. Placed above them, this initializer would see null.
        /// </summary>
        private static readonly AzureManagementServer _azure = StartAzure();
        private readonly AgentHost _host;

        /// <summary>
        /// One stand-in for the run (the managers' kept-alive connections outlive a listener closed
        /// and opened again on the same port).
        /// </summary>
        private static AzureManagementServer StartAzure()
        {
            var data = Path.Combine(Path.GetTempPath(), "servicebus-tests-" + _name);
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Substring(source.Length + 1) drops the Data folder and its separator, and
                // "orders-bus" is then renamed in both the path and the text. For example,
                // Data/x/orders-bus.json becomes <data>/x/t3f9a1c2b.json.
                var target = Path.Combine(data, file.Substring(source.Length + 1).Replace("orders-bus", _name));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(target, File.ReadAllText(file).Replace("orders-bus", _name));
            }
            var azure = new AzureManagementServer("http://127.0.0.1:9215/", data);
            azure.Start();
            return azure;
        }

        public ServiceBusAgentTests()
        {
            // One Service Bus with EvaluationType 3, depth limits 2 and 4, quotas 75 and 90, and
            // age spans of one and two days. There are no specific queues, so every queue is rated
            // by these values. Each constructor writes this again, undoing any rewrite made by the
            // previous test.
            File.WriteAllText("servicebus.tests.settings.json", @"{
  ""Environment"": ""Test"", ""Debug"": false, ""Version"": ""1.5"", ""CultureInfo"": ""en-US"", ""ActiveMQs"": [], ""MSMQs"": [],
  ""ServiceBuses"": [ { ""Name"": ""Local Service Bus"", ""Enabled"": true, ""TenantId"": ""tenant-1"", ""SubscriptionId"": ""11111111-1111-1111-1111-111111111111"",
    ""ClientId"": ""client-1"", ""ClientSecret"": ""secret-1"", ""ResourceGroups"": [ { ""Name"": ""rg-messaging"" } ], ""EvaluationType"": 3,
    ""WarningQuota"": 75, ""ErrorQuota"": 90, ""WarningLimit"": 2, ""ErrorLimit"": 4, ""WarningTimeSpan"": ""1.00:00:00"", ""ErrorTimeSpan"": ""2.00:00:00"",
    ""SpecificQueues"": [], ""ExcludeFilters"": [] } ]
}");
            IServiceSettings settings = new ServiceSettings { ServiceName = "Service Bus", Environment = "Test", DefaultCacheTime = 0 };
            var connection = new ApiConnection(Url, AgentHost.Key);
            _host = new AgentHost(typeof(IMessageQueueContract), new MessageQueue.ServiceApi("1.0", ref connection, "tester", ref settings), Url);
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        /// <summary>
        /// Writes count messages as 0.json, 1.json and so on. The first is enqueued age ago and
        /// each next one second later, so a higher index is newer. Fill("list/$DeadLetterQueue", 1,
        /// 5 minutes) writes list/$DeadLetterQueue/messages/0.json with MessageId "list.dead-0".
        /// Earlier files with the same index are overwritten.
        /// </summary>
        private void Fill(string entity, int count, TimeSpan age)
        {
            var folder = Path.Combine(_namespace, entity, "messages");
            Directory.CreateDirectory(folder);
            for (var i = 0; i < count; i++)
                File.WriteAllText(Path.Combine(folder, i + ".json"), JsonConvert.SerializeObject(new
                {
                    MessageId = entity.Replace("/$DeadLetterQueue", ".dead") + "-" + i,
                    EnqueuedTimeUtc = DateTime.UtcNow.Subtract(age).AddSeconds(i),
                    Body = "message " + i
                }));
        }

        private static string Application => "Integration (local)/rg-messaging/" + _name;

        private static string Query(string operation, string queue, string more = "")
        {
            // The queue name is not escaped, so it must avoid reserved URL characters. The
            // application name contains a slash and spaces, so it is escaped.
            return AgentHost.Call("GET", Url + operation + "?resourceName=" + queue + "&categoryName=Service%20Bus%20Queue&applicationName=" + Uri.EscapeDataString(Application) + more, null);
        }

        [Fact]
        public void SourceGivesEachQueueAStatusFromDepthAgeAndDeadLettersAndADisabledQueueKeepsAnError()
        {
            // Rated against the settings: "ok" holds 1 fresh message, giving 0. "deep" holds 3,
            // above the warning limit 2 and below the error limit 4, giving 1. "old" is 3 days
            // old, past the two-day error span, giving 2. "dead" has a dead letter, giving 2.
            // "off" holds 5, past 4, and is disabled, yet still gives 2. The namespace row gives
            // 0.
            Fill("ok", 1, TimeSpan.Zero);
            Fill("deep", 3, TimeSpan.Zero);
            Fill("old", 1, TimeSpan.FromDays(3));
            Fill("dead", 1, TimeSpan.Zero);
            Fill("dead/$DeadLetterQueue", 1, TimeSpan.Zero);
            Fill("off", 5, TimeSpan.Zero);
            File.WriteAllText(Path.Combine(_namespace, "off", "queue.json"), "{\"Status\":\"Disabled\"}");

            // Keyed by Name alone; queues left by other tests also appear, and their distinct
            // names keep ToDictionary from meeting a duplicate.
            var resources = JObject.Parse(AgentHost.Call("GET", Url + "source", null))["Resources"]
                .ToDictionary(r => (string)r["Name"], r => (int)r["StatusCode"]);

            Assert.Equal(0, resources["ok"]);
            Assert.Equal(1, resources["deep"]);
            Assert.Equal(2, resources["old"]);
            Assert.Equal(2, resources["dead"]);
            Assert.Equal(2, resources["off"]);
            Assert.Equal(0, resources[_name]);
        }

        [Fact]
        public void ASizeOnlyEvaluationLeavesTheDepthAlone()
        {
            // Under EvaluationType 1, the 3 messages that rate "deep" 1 under type 3 are expected
            // to leave "sized" at 0.
            File.WriteAllText("servicebus.tests.settings.json", File.ReadAllText("servicebus.tests.settings.json").Replace("\"EvaluationType\": 3", "\"EvaluationType\": 1"));
            Fill("sized", 3, TimeSpan.Zero);

            var sized = JObject.Parse(AgentHost.Call("GET", Url + "source", null))["Resources"].Single(r => (string)r["Name"] == "sized");
            Assert.Equal(0, (int)sized["StatusCode"]);
        }

        [Fact]
        public void AWarningQuotaKeepsAnErrorFromTheDepth()
        {
            Fill("full", 5, TimeSpan.Zero);
            // Five bodies of about 170,000 characters come to roughly 850,000 bytes. That is
            // between 75 and 90 percent of 1 MB, whether a megabyte is 1,000,000 or 1,048,576
            // bytes. The expected 2 shows this quota warning does not lower the error from 5
            // messages.
            File.WriteAllText(Path.Combine(_namespace, "full", "queue.json"), "{\"MaxSizeInMegabytes\":1}");
            foreach (var file in Directory.GetFiles(Path.Combine(_namespace, "full", "messages")))
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"message ", "\"" + new string('x', 170000)));

            var full = JObject.Parse(AgentHost.Call("GET", Url + "source", null))["Resources"].Single(r => (string)r["Name"] == "full");
            Assert.Equal(2, (int)full["StatusCode"]);
        }

        [Fact]
        public void MessagesAreListedWithDeadLettersAsErrorsAndTheirAgeOffUtc()
        {
            Fill("list", 2, TimeSpan.Zero);
            Fill("list/$DeadLetterQueue", 1, TimeSpan.FromMinutes(5));

            var list = JObject.Parse(Query("ListMessages", "list", "&page=1"))["Collection"]["Items"][0]["Data"];

            Assert.Equal(3, (int)list["Pagination"]["TotalNumberOfItemsAvailable"]);
            var dead = list["Messages"].Single(m => (string)m["MessageId"] == "list.dead-0");
            Assert.Equal(2, (int)dead["StatusCode"]);
            // The dead letter was enqueued 5 minutes before UtcNow, and "5 minutes" comes out only
            // when its age is measured against UTC.
            Assert.Equal("5 minutes", (string)dead["Overtime"]);
        }

        [Fact]
        public void QueueDetailsCountTheMessages()
        {
            Fill("details", 2, TimeSpan.Zero);
            Fill("details/$DeadLetterQueue", 1, TimeSpan.Zero);

            foreach (var operation in new[] { "ActionQueueDetails", "Details" })
            {
                // Both operations put the counts in the second item's properties, with the dead
                // letter counted apart from the 2 active messages.
                var counters = JObject.Parse(Query(operation, "details"))["Collection"]["Items"][1]["Data"]["Properties"];

                Assert.Equal(2, (int)counters.Single(p => (string)p["key"] == "ActiveMessageCount")["value"]);
                Assert.Equal(1, (int)counters.Single(p => (string)p["key"] == "DeadLetterMessageCount")["value"]);
            }
        }

        [Fact]
        public void SavedThresholdsAreUsedForTheirQueueOnlyAndABadTimeSpanIsRefused()
        {
            Fill("orders", 2, TimeSpan.Zero);
            // "{0}" is filled with Replace, because string.Format would read the JSON braces as
            // format items.
            var body = "{\"resourceName\":\"orders\",\"categoryName\":\"Service Bus Queue\",\"applicationName\":\"" + Application + "\",\"description\":\"Orders\",\"evaluationType\":3," +
                       "\"warningTimeSpan\":\"{0}\",\"errorTimeSpan\":\"01:00:00\",\"warningLimit\":5,\"errorLimit\":10,\"warningQuota\":75,\"errorQuota\":90,\"subscriptionId\":\"11111111-1111-1111-1111-111111111111\"}";

            var saved = JObject.Parse(AgentHost.Call("POST", Url + "SaveServiceBusQueue", body.Replace("{0}", "00:10:00")));
            Assert.True((bool)saved["Collection"]["Items"][0]["Data"]["StatusOk"]);
            var resources = JObject.Parse(AgentHost.Call("GET", Url + "source", null))["Resources"];
            Assert.Equal(0, (int)resources.Single(r => (string)r["Name"] == "orders")["StatusCode"]);

            // Replacing "\"orders\"" changes only resourceName, since Replace is case-sensitive
            // and the description is "Orders". Saving "orders" again must leave other's 00:20:00
            // in place.
            AgentHost.Call("POST", Url + "SaveServiceBusQueue", body.Replace("{0}", "00:20:00").Replace("\"orders\"", "\"other\""));
            AgentHost.Call("POST", Url + "SaveServiceBusQueue", body.Replace("{0}", "00:30:00"));
            var queues = JObject.Parse(File.ReadAllText("servicebus.tests.settings.json"))["ServiceBuses"][0]["SpecificQueues"];
            Assert.Equal("00:20:00", (string)queues.Single(q => (string)q["QueueName"] == "other")["WarningTimeSpan"]);

            var refused = JObject.Parse(AgentHost.Call("POST", Url + "SaveServiceBusQueue", body.Replace("{0}", "ten minutes"), true));
            Assert.StartsWith("Failed to Save Service Bus Configuration 'orders'.", (string)refused["Collection"]["Error"]["Message"]);
        }

        [Fact]
        public void AMessageIsDownloadedGzippedAndAllAsAZip()
        {
            Fill("download", 2, TimeSpan.Zero);
            // The identifier is URL-encoded JSON. "download-1" selects the second message, whose
            // body is "message 1".
            var properties = WebUtility.UrlEncode(JsonConvert.SerializeObject(new { identifier = "download-1", encoding = "UTF-8", formatterName = "" }));

            var file = JObject.Parse(Query("DownloadMessage", "download", "&identifier=" + properties))["Collection"]["Items"][0]["Data"];

            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)file["Content"])), CompressionMode.Decompress))
                    gzip.CopyTo(output);
                Assert.Equal("message 1", System.Text.Encoding.UTF8.GetString(output.ToArray()));
            }
            Assert.Equal(FileFormat.GZip, (FileFormat)(int)file["Format"]);

            // An empty identifier downloads every message as one zip archive, itself gzipped, with
            // one entry per message.
            properties = WebUtility.UrlEncode(JsonConvert.SerializeObject(new { identifier = "", encoding = "UTF-8", formatterName = "" }));
            file = JObject.Parse(Query("DownloadMessage", "download", "&identifier=" + properties))["Collection"]["Items"][0]["Data"];
            using (var zip = new ZipArchive(new GZipStream(new MemoryStream(Convert.FromBase64String((string)file["Content"])), CompressionMode.Decompress)))
                Assert.Equal(2, zip.Entries.Count);
        }

        [Fact]
        public void ADeadLetterMessageIsDeleted()
        {
            Fill("purge/$DeadLetterQueue", 2, TimeSpan.Zero);

            // The dead letter is addressed by its MessageId under its queue's name, and only its
            // file 0.json is removed.
            AgentHost.Call("POST", Url + "DeleteMessage", "{\"resourceName\":\"purge\",\"categoryName\":\"Service Bus Queue\",\"applicationName\":\"" + Application + "\",\"identifier\":\"purge.dead-0\"}");

            Assert.Equal(new[] { "1.json" }, Directory.GetFiles(Path.Combine(_namespace, "purge", "$DeadLetterQueue", "messages")).Select(Path.GetFileName));
        }

        [Fact]
        public void AnActiveMessageIsDeleted()
        {
            Fill("remove", 2, TimeSpan.Zero);

            AgentHost.Call("POST", Url + "DeleteMessage", "{\"resourceName\":\"remove\",\"categoryName\":\"Service Bus Queue\",\"applicationName\":\"" + Application + "\",\"identifier\":\"remove-0\"}");

            Assert.Equal(new[] { "1.json" }, Directory.GetFiles(Path.Combine(_namespace, "remove", "messages")).Select(Path.GetFileName));
        }
    }
}
