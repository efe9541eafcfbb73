/*
 * Tests the RabbitMQ agent's API, served by a host each test builds, against a broker on this
 * machine that is reached through its management HTTP API. Each test instance gets a random prefix
 * and writes settings whose exclude filter hides every queue not starting with it. It creates,
 * fills and later deletes its own queues through the management API. The settings also list a
 * second broker, which the source must report with status 2. The configuration test takes the
 * settings file through SaveConfiguration, exportconfiguration and ImportConfiguration.
 */
using System;
using System.IO;
using System.Linq;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.RabbitMQ.Contracts;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using Xunit;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Tests
{
    /// <summary>
    /// The agent's API served as its host serves it, against the RabbitMQ broker on 127.0.0.1
    /// (management API on :15672, guest/guest); each test makes its own queues.
    /// </summary>
    public class RabbitMQAgentTests : IDisposable
    {
        private const string Management = "http://127.0.0.1:15672/api/";
        private const string Guest = "guest:guest";
        /// <summary>
        /// "t" and 8 hex digits, e.g. t1a2b3c4d, so queue names such as t1a2b3c4d.ok belong to this
        /// test instance only.
        /// </summary>
        private readonly string _prefix = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _url = "http://127.0.0.1:9210/RabbitMQ/";
        private readonly AgentHost _host;

        public RabbitMQAgentTests()
        {
            // The ^(?!prefix) filter matches every name that does not start with the prefix, so
            // other queues on the broker are excluded. WarningLimit 1 and ErrorLimit 3 set the
            // depth thresholds, and 1 day and 2 days the age thresholds.
            File.WriteAllText("rabbitmq.tests.settings.json", @"{
  ""Environment"": ""Test"", ""Debug"": false, ""Version"": ""1.0"",
  ""Brokers"": [ { ""Name"": ""Local"", ""APIUri"": ""http://127.0.0.1:15672"", ""Username"": ""guest"", ""Password"": ""guest"",
    ""QueueQuota"": { ""EvaluationType"": 1, ""WarningLimit"": 1, ""ErrorLimit"": 3, ""WarningTimeSpan"": ""1.00:00:00"", ""ErrorTimeSpan"": ""2.00:00:00"" },
    ""FreeDisk"": { ""EvaluationType"": 1, ""WarningLimit"": 10, ""ErrorLimit"": 5 },
    ""ExcludeFilters"": [ { ""Filter"": ""^(?!" + _prefix + @")"" } ] },
   { ""Name"": ""Unreachable"", ""APIUri"": ""http://127.0.0.1:9299"", ""Username"": ""guest"", ""Password"": ""guest"" } ]
}");
            IServiceSettings settings = new ServiceSettings { ServiceName = "RabbitMQ", Environment = "Test", DefaultCacheTime = 0 };
            var connection = new ApiConnection(_url, AgentHost.Key);
            var api = new ServiceApi("1.0", ref connection, "tester", ref settings);
            // The host serves the IRabbitMQContract operations on the test URL with AgentHost.Key.
            _host = new AgentHost(typeof(IRabbitMQContract), api, _url);
        }

        public void Dispose()
        {
            _host.Dispose();
            // Deletes the three queues Publish can create here, whether or not this test made
            // them.
            foreach (var queue in new[] { "ok", "warning", "error" })
            {
                // %2F is the default virtual host "/" escaped for the URL.
                AgentHost.Call("DELETE", Management + "queues/%2F/" + _prefix + "." + queue, null, true, Guest);
            }
        }

        private void Publish(string queue, int count, DateTime timestamp)
        {
            // Declares the queue as non-durable before publishing; declaring a queue that already
            // exists with the same settings leaves it as it is.
            AgentHost.Call("PUT", Management + "queues/%2F/" + _prefix + "." + queue, "{\"durable\":false}", true, Guest);
            for (var i = 0; i < count; i++)
            {
                // Publishes through the default exchange, with the queue name as routing key and a
                // timestamp in Unix seconds that sets each message's age.
                AgentHost.Call("POST", Management + "exchanges/%2F/amq.default/publish",
                    "{\"properties\":{\"timestamp\":" + new DateTimeOffset(timestamp).ToUnixTimeSeconds() + "},\"routing_key\":\"" + _prefix + "." + queue + "\",\"payload\":\"m" + i + "\",\"payload_encoding\":\"string\"}", true, Guest);
            }
        }

        [Fact]
        public void SourceGivesEachQueueAStatusFromDepthAndAge()
        {
            // ok holds one fresh message, so its status is 0.
            Publish("ok", 1, DateTime.UtcNow);
            // warning holds two messages, which passes WarningLimit 1 but not ErrorLimit 3, so its
            // status is 1.
            Publish("warning", 2, DateTime.UtcNow);
            // error holds a message three days old, past the two-day ErrorTimeSpan, so its status
            // is 2.
            Publish("error", 1, DateTime.UtcNow.AddDays(-3));
            System.Threading.Thread.Sleep(6000); // the management API refreshes queue statistics every 5 s

            var source = JObject.Parse(AgentHost.Call("GET", _url + "source", null));

            var resources = source["Resources"].ToDictionary(r => (string)r["Name"], r => (int)r["StatusCode"]);
            Assert.Equal(0, resources[_prefix + ".ok"]);
            Assert.Equal(1, resources[_prefix + ".warning"]);
            Assert.Equal(2, resources[_prefix + ".error"]);
            // Single requires exactly one resource with CategoryId 2.
            Assert.Equal(0, (int)source["Resources"].Single(r => (int)r["CategoryId"] == 2)["StatusCode"]); // the node
            Assert.Equal(2, resources["Unreachable"]);
        }

        [Fact]
        public void SavedThresholdsAreEditedAndABadTimeSpanIsRefused()
        {
            // Saves individual thresholds for the orders queue, with evaluationType 3.
            var saved = JObject.Parse(AgentHost.Call("POST", _url + "SaveRabbitMQ",
                "{\"resourceName\":\"orders\",\"categoryName\":\"RabbitMQ Queue\",\"applicationName\":\"Local\",\"description\":\"Orders\",\"evaluationType\":3," +
                "\"warningTimeSpan\":\"00:10:00\",\"errorTimeSpan\":\"01:00:00\",\"warningQuota\":50,\"errorQuota\":80,\"warningLimit\":10,\"errorLimit\":20}"));
            Assert.True((bool)saved["Collection"]["Items"][0]["Data"]["StatusOk"]);

            var edit = JObject.Parse(AgentHost.Call("GET", _url + "Edit?resourceName=orders&categoryName=RabbitMQ%20Queue&applicationName=Local", null))["Collection"]["Items"][0]["Data"];
            // After the save, Edit shows the individual values rather than the defaults.
            Assert.False((bool)edit["useDefault"]);
            Assert.Equal(20, (int)edit["individual"]["errorLimit"]);
            Assert.Equal(3, (int)edit["individual"]["evaluationType"]);

            // "ten minutes" does not parse as a time span, so the save is refused with an error
            // message.
            var refused = JObject.Parse(AgentHost.Call("POST", _url + "SaveRabbitMQ",
                "{\"resourceName\":\"orders\",\"categoryName\":\"RabbitMQ Queue\",\"applicationName\":\"Local\",\"description\":\"\",\"evaluationType\":1," +
                "\"warningTimeSpan\":\"ten minutes\",\"errorTimeSpan\":\"01:00:00\",\"warningQuota\":0,\"errorQuota\":0,\"warningLimit\":1,\"errorLimit\":2}", true));
            Assert.StartsWith("Failed to save 'RabbitMQ Queue' configuration 'orders'.", (string)refused["Collection"]["Error"]["Message"]);
        }

        [Fact]
        public void ConfigurationIsReadSavedExportedAndImported()
        {
            var configuration = JObject.Parse(AgentHost.Call("GET", _url + "Configuration", null))["Collection"]["Items"][0]["Data"];
            // The settings come as JSON text inside the reply, next to the schema text.
            var settings = JObject.Parse((string)configuration["Settings"]);
            Assert.Contains("Brokers", (string)configuration["Schema"]);

            settings["Environment"] = "Prod";
            // The edited settings go as one JSON string literal; the file is then read to see that
            // they were written.
            AgentHost.Call("POST", _url + "SaveConfiguration", new JValue(settings.ToString()).ToString());
            Assert.Equal("Prod", (string)JObject.Parse(File.ReadAllText("rabbitmq.tests.settings.json"))["Environment"]);

            var exported = (string)JObject.Parse(AgentHost.Call("GET", _url + "exportconfiguration", null))["Collection"]["Items"][0]["Data"];
            // The export is JSON text, which is changed and sent back through ImportConfiguration.
            var imported = JObject.Parse(exported);
            imported["Environment"] = "QA";
            AgentHost.Call("POST", _url + "ImportConfiguration", new JValue(imported.ToString()).ToString());
            Assert.Equal("QA", (string)JObject.Parse(File.ReadAllText("rabbitmq.tests.settings.json"))["Environment"]);
        }
    }
}
