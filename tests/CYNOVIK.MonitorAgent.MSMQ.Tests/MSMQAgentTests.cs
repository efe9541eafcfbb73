/*
 * Checks the MSMQ agent's REST API, served by an AgentHost that each test builds from an XML
 * settings file. The constructor writes the settings and creates the service API and host on the
 * test URL, and Dispose shuts the host down after each test. Queues exist as folders of JSON
 * message files under the temp folder; Fill writes them per machine and queue before the source is
 * read. The configuration test sends bad XML and then good XML. It checks what reaches the
 * settings file and what Configuration and exportconfiguration return.
 */
using System;
using System.IO;
using System.Linq;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using Xunit;

namespace CYNOVIK.MonitorAgent.MSMQ.Tests
{
    /// <summary>
    /// The MSMQ agent's API served as its host serves it, on an XML settings file.
    /// </summary>
    public class MSMQAgentTests : IDisposable
    {
        /// <summary>
        /// The server named in the settings; Fill writes queues under this name, and resource names
        /// end in @ followed by it.
        /// </summary>
        private const string Machine = "msmq-agent-tests";

        /// <summary>
        /// Four queues, each set up differently. ok has counts and time spans, warning has counts
        /// only, late has time spans only, and old is excluded. A second server has its private
        /// queues found rather than listed. The configuration test compares the file with this
        /// exact string.
        /// </summary>
        private const string Settings = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Settings>
  <Categories><Category><CategoryId>1</CategoryId><Name>MSMQ Queue</Name><Description>Queues</Description></Category></Categories>
  <Applications><Application><ApplicationId>1</ApplicationId><Name>Orders</Name><Description>Orders</Description></Application></Applications>
  <Queues>
    <Queue><ApplicationId>1</ApplicationId><CategoryId>1</CategoryId><Name>ok</Name><Server>msmq-agent-tests</Server><Description>Orders</Description><WarningsCount>2</WarningsCount><ExceptionsCount>3</ExceptionsCount><WarningsTimeSpan>01:00:00</WarningsTimeSpan><ExceptionsTimeSpan>1.00:00:00</ExceptionsTimeSpan></Queue>
    <Queue><ApplicationId>1</ApplicationId><CategoryId>1</CategoryId><Name>warning</Name><Server>msmq-agent-tests</Server><WarningsCount>2</WarningsCount><ExceptionsCount>3</ExceptionsCount></Queue>
    <Queue><ApplicationId>1</ApplicationId><CategoryId>1</CategoryId><Name>late</Name><Server>msmq-agent-tests</Server><WarningsTimeSpan>01:00:00</WarningsTimeSpan><ExceptionsTimeSpan>1.00:00:00</ExceptionsTimeSpan></Queue>
    <Queue><ApplicationId>1</ApplicationId><CategoryId>1</CategoryId><Name>old</Name><Server>msmq-agent-tests</Server><IsExcluded>true</IsExcluded></Queue>
  </Queues>
  <Servers>
    <Server><ApplicationId>1</ApplicationId><CategoryId>1</CategoryId><Name>msmq-agent-tests-2</Name><GetPrivateQueues>true</GetPrivateQueues></Server>
  </Servers>
</Settings>";

        private readonly string _url = "http://127.0.0.1:9212/MSMQ/";
        private readonly AgentHost _host;

        public MSMQAgentTests()
        {
            // Rewritten before every test, which undoes what the configuration test saved.
            File.WriteAllText("msmq.tests.settings.xml", Settings);
            IServiceSettings settings = new ServiceSettings { ServiceName = "MSMQ", Environment = "Test", DefaultCacheTime = 0 };
            var connection = new ApiConnection(_url, AgentHost.Key);
            // The host serves the IMonitorAgentService operations on the test URL, using the key
            // AgentHost.Key.
            _host = new AgentHost(typeof(IMonitorAgentService), new ServiceApi("1.0", ref connection, "tester", ref settings), _url);
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        /// <summary>
        /// A queue of the MSMQ stand-in with messages that arrived the given time ago.
        /// </summary>
        private static void Fill(string machine, string queue, TimeSpan age, int count)
        {
            // The queue lives in a folder under temp\MSMQ\<machine>\private$\<queue>. Existing
            // contents are deleted first, so the queue holds exactly count messages.
            var folder = Path.Combine(Path.GetTempPath(), "MSMQ", machine, "private$", queue);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            for (var i = 1; i <= count; i++)
            {
                // SentTime and ArrivedTime are both now minus age, so age sets how long each
                // message has waited.
                var message = new JObject { ["Id"] = queue + "\\" + i, ["Label"] = "order", ["SentTime"] = DateTime.Now - age, ["ArrivedTime"] = DateTime.Now - age, ["Body"] = "" };
                File.WriteAllText(Path.Combine(folder, i + ".message"), message.ToString());
            }
        }

        [Fact]
        public void SourceGivesTheConfiguredAndFoundQueuesAStatusButNotTheExcluded()
        {
            // ok has one message, below WarningsCount 2, so its status is 0.
            Fill(Machine, "ok", TimeSpan.Zero, 1);
            // warning has two messages, which reaches WarningsCount 2, so its status is 1.
            Fill(Machine, "warning", TimeSpan.Zero, 2);
            // late has one message two days old, past its one-day ExceptionsTimeSpan, so its
            // status is 2.
            Fill(Machine, "late", TimeSpan.FromDays(2), 1);
            Fill(Machine, "old", TimeSpan.Zero, 1);
            // An empty queue on the second server, which must still be listed, named
            // private$\found@msmq-agent-tests-2.
            Fill(Machine + "-2", "found", TimeSpan.Zero, 0);

            var source = JObject.Parse(AgentHost.Call("GET", _url + "source", null));

            Assert.Equal("Orders", (string)source["Applications"][0]["Name"]);
            var resources = source["Resources"].ToDictionary(r => (string)r["Name"], r => (int)r["StatusCode"]);
            Assert.Equal(0, resources["ok@" + Machine]);
            Assert.Equal(1, resources["warning@" + Machine]);
            Assert.Equal(2, resources["late@" + Machine]);
            Assert.Equal(0, resources["private$\\found@" + Machine + "-2"]);
            // old is left out even though its folder holds a message.
            Assert.DoesNotContain(resources.Keys, n => n.StartsWith("old"));
        }

        [Fact]
        public void ConfigurationIsValidatedAgainstTheSchemaSavedAndExported()
        {
            // The unknown Bogus element makes the XML fail validation. The XML travels as a string
            // field inside JSON.
            var bad = new JObject { ["Environment"] = "Test", ["Settings"] = "<Settings><Categories/><Bogus/></Settings>" };
            // JValue.ToString turns the whole JSON into one JSON string literal, the form in which
            // the body is sent.
            var refused = JObject.Parse(AgentHost.Call("POST", _url + "SaveConfiguration", new JValue(bad.ToString()).ToString(), true));
            Assert.Equal("Error in XML", (string)refused["Collection"]["Error"]["Message"]);
            // The refused save leaves the file exactly as written.
            Assert.Equal(Settings, File.ReadAllText("msmq.tests.settings.xml"));

            // A one-field change, so the file can be compared with it exactly.
            var changed = Settings.Replace("<Description>Orders</Description></Application>", "<Description>Order queues</Description></Application>");
            var good = new JObject { ["Environment"] = "Test", ["Settings"] = changed };
            AgentHost.Call("POST", _url + "ImportConfiguration", new JValue(good.ToString()).ToString());
            Assert.Equal(changed, File.ReadAllText("msmq.tests.settings.xml"));

            // Configuration returns its settings as JSON text, and the XML sits in that text's
            // Settings field.
            var configuration = JObject.Parse(AgentHost.Call("GET", _url + "Configuration", null))["Collection"]["Items"][0]["Data"];
            Assert.Equal(changed, (string)JObject.Parse((string)configuration["Settings"])["Settings"]);
            // exportconfiguration returns its Data as JSON text too, which is parsed a second
            // time.
            var exported = JObject.Parse((string)JObject.Parse(AgentHost.Call("GET", _url + "exportconfiguration", null))["Collection"]["Items"][0]["Data"]);
            Assert.Equal(changed, (string)exported["Settings"]);
        }
    }
}
