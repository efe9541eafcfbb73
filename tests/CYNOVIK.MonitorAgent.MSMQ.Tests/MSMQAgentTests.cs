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
        private const string Settings = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Settings>
  <Categories><Category><CategoryId>1</CategoryId><Name>MSMQ Queue</Name><Description>Queues</Description></Category></Categories>
  <Applications><Application><ApplicationId>1</ApplicationId><Name>Orders</Name><Description>Orders</Description></Application></Applications>
  <Queues>
    <Queue><ApplicationId>1</ApplicationId><CategoryId>1</CategoryId><Name>private$\orders</Name><Server>127.0.0.1</Server><Description>Orders</Description></Queue>
    <Queue><ApplicationId>1</ApplicationId><CategoryId>1</CategoryId><Name>private$\old</Name><Server>127.0.0.1</Server><IsExcluded>true</IsExcluded></Queue>
  </Queues>
</Settings>";

        private readonly string _url = "http://127.0.0.1:9212/MSMQ/";
        private readonly AgentHost _host;

        public MSMQAgentTests()
        {
            File.WriteAllText("msmq.tests.settings.xml", Settings);
            IServiceSettings settings = new ServiceSettings { ServiceName = "MSMQ", Environment = "Test", DefaultCacheTime = 0 };
            var connection = new ApiConnection(_url, AgentHost.Key);
            _host = new AgentHost(typeof(IMonitorAgentService), new ServiceApi("1.0", ref connection, "tester", ref settings), _url);
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        [Fact]
        public void SourceListsTheConfiguredQueuesButTheExcluded()
        {
            var source = JObject.Parse(AgentHost.Call("GET", _url + "source", null));

            Assert.Equal("Orders", (string)source["Applications"][0]["Name"]);
            var names = source["Resources"].Select(r => (string)r["Name"]).ToList();
            Assert.Contains(@"private$\orders@127.0.0.1", names);
            Assert.DoesNotContain(names, n => n.Contains("old"));
        }

        [Fact]
        public void ConfigurationIsValidatedAgainstTheSchemaSavedAndExported()
        {
            var bad = new JObject { ["Environment"] = "Test", ["Settings"] = "<Settings><Categories/><Bogus/></Settings>" };
            var refused = JObject.Parse(AgentHost.Call("POST", _url + "SaveConfiguration", new JValue(bad.ToString()).ToString(), true));
            Assert.Equal("Error in XML", (string)refused["Collection"]["Error"]["Message"]);
            Assert.Equal(Settings, File.ReadAllText("msmq.tests.settings.xml"));

            var changed = Settings.Replace("<Description>Orders</Description></Application>", "<Description>Order queues</Description></Application>");
            var good = new JObject { ["Environment"] = "Test", ["Settings"] = changed };
            AgentHost.Call("POST", _url + "ImportConfiguration", new JValue(good.ToString()).ToString());
            Assert.Equal(changed, File.ReadAllText("msmq.tests.settings.xml"));

            var configuration = JObject.Parse(AgentHost.Call("GET", _url + "Configuration", null))["Collection"]["Items"][0]["Data"];
            Assert.Equal(changed, (string)JObject.Parse((string)configuration["Settings"])["Settings"]);
            var exported = JObject.Parse((string)JObject.Parse(AgentHost.Call("GET", _url + "exportconfiguration", null))["Collection"]["Items"][0]["Data"]);
            Assert.Equal(changed, (string)exported["Settings"]);
        }
    }
}
