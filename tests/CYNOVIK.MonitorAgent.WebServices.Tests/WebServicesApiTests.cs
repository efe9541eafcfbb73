/*
 * Starts the Web Services agent the way its Core does, with SourceManager,
 * WebRequestCoordinatorWorkerItem and ServiceApi behind AgentApi, watching an HttpListener in the
 * same process, and checks its source, configuration, metrics and single-service checks.
 * WebServicesAgent is an xUnit class fixture, so one listener, settings file and coordinator are
 * shared by every test in WebServicesApiTests. The test that saves a configuration imports the
 * original back before it ends. Resources polls the source until every service has been called,
 * and Worker builds separate WebRequestWorkerItem objects on the fixture's SourceManager and
 * settings that a test checks by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.WebServices.Contracts;
using CYNOVIK.MonitorAgent.WebServices.Models;
using CYNOVIK.MonitorAgent.WebServices.WorkerItems;
using CYNOVIK.Tests.Shared;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using Xunit;

namespace CYNOVIK.MonitorAgent.WebServices.Tests
{
    /// <summary>
    /// The agent as its Core starts it (source manager, web request coordinator, API) watching a
    /// local HTTP listener: /status.json answers {"status":"up"}, /down.json {"status":"down"},
    /// /slow answers after 300 ms, /hang never answers and anything else is 404.
    /// </summary>
    public class WebServicesAgent : IDisposable
    {
        /// <summary>
        /// Relative to the current directory; the save test reads it to restore the original
        /// settings afterwards.
        /// </summary>
        public const string SettingsFile = "webservices.tests.settings.xml";
        public readonly AgentApi Api;
        public readonly string Target;
        private readonly HttpListener _listener = new HttpListener();
        private readonly WebRequestCoordinatorWorkerItem _coordinator;
        /// <summary>
        /// Not readonly because Worker passes this field and _settings by ref outside the
        /// constructor.
        /// </summary>
        private SourceManager _sourceManager;
        private IServiceSettings _settings = new ExtendedServiceSettings { ServiceName = "Web Services", Environment = "Test" };

        public WebServicesAgent()
        {
            Target = AgentApi.FreeUrl("target");
            _listener.Prefixes.Add(Target);
            // The listener is started and BeginGetContext armed before any service is configured,
            // so the first calls find it answering.
            _listener.Start();
            _listener.BeginGetContext(Answer, null);

            // Status must answer up at $.status within 10000 ms; Slow allows 100 ms, but /slow
            // takes 300 ms; Orders hits a path Answer returns 404 for; Down answers "down" where
            // "up" is expected.
            File.WriteAllText(SettingsFile, Settings(
                Service("Status", "status.json", 10000, "<ResponseTest><ExpressionType>JsonPath</ExpressionType><Expression>$.status</Expression><ExpectedResult>up</ExpectedResult></ResponseTest>"),
                Service("Slow", "slow", 100, ""),
                Service("Orders", "orders", 10000, ""),
                Service("Down", "down.json", 10000, "<ResponseTest><ExpressionType>JsonPath</ExpressionType><Expression>$.status</Expression><ExpectedResult>up</ExpectedResult></ResponseTest>")));

            // Built only after the settings file exists.
            _sourceManager = new SourceManager(ref _settings);
            _sourceManager.Init();
            _coordinator = new WebRequestCoordinatorWorkerItem(ref _sourceManager, 60000, "tester", ref _settings);
            _coordinator.Start(true);

            var url = AgentApi.FreeUrl("WebServices");
            var connection = new ApiConnection(url, AgentApi.Key);
            // ServiceApi gets the same SourceManager and coordinator by ref, so the API reports
            // what the coordinator's polling produced.
            Api = new AgentApi(url, typeof(IWebServicesContract), new ServiceApi(ref _sourceManager, "1.0", ref connection, "tester", ref _settings, ref _coordinator));
        }

        /// <summary>
        /// A web request work item of its own for a service of the listener, timing out after two
        /// seconds.
        /// </summary>
        public WebRequestWorkerItem Worker(string name, string path, out Resource resource)
        {
            resource = new Resource { Name = name };
            // Polling interval and timeout are set here, not taken from the XML; the resource is
            // passed back so the test can read its StatusCode after each Check.
            var service = new MonitoredService { Name = name, Address = Target + path, PollingInterval = 60, Timeout = 2, Resource = resource };
            return new WebRequestWorkerItem(service, ref _sourceManager, "tester", ref _settings);
        }

        /// <summary>
        /// The source once every service has been called (each has a log text then).
        /// </summary>
        public JArray Resources(int count)
        {
            // Up to 100 tries 100 ms apart, about 10 s, returning once the count matches and no
            // LogText is null. After a save with one service, Resources(1) waits for the old four
            // to be replaced.
            for (var i = 0; i < 100; i++)
            {
                var resources = (JArray)Api.Get("source")["Resources"];
                if (resources.Count == count && resources.All(r => r["LogText"].Type != JTokenType.Null))
                    return resources;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The web services were not all called");
        }

        public string Settings(params string[] services)
        {
            // One application (Id 1, Shop) and one category (Id 1, Web Service), which every
            // service refers to by Id; the metrics graph query uses these names.
            return "<ServiceSettings><Applications><Application><ApplicationId>1</ApplicationId><Name>Shop</Name><Description /></Application></Applications>"
                + "<Categories><Category><CategoryId>1</CategoryId><Name>Web Service</Name><Description /></Category></Categories>"
                + "<WebServices>" + string.Concat(services) + "</WebServices></ServiceSettings>";
        }

        public string Service(string name, string path, int expectedResponseTime, string responseTests)
        {
            // Timeout 10 and PollingInterval 60 for every service;
            // WarnAfterNumberOfExceededExpectedResponseTimes 1 is why Slow's first late answer is
            // expected to warn.
            return "<WebService><Name>" + name + "</Name><Description /><CategoryId>1</CategoryId><ApplicationId>1</ApplicationId>"
                + "<Address>" + Target + path + "</Address><PollingInterval>60</PollingInterval><Timeout>10</Timeout>"
                + "<ExpectedResponseTime>" + expectedResponseTime + "</ExpectedResponseTime><WarnAfterNumberOfExceededExpectedResponseTimes>1</WarnAfterNumberOfExceededExpectedResponseTimes>"
                + "<Request Method=\"GET\"><Impersonation Enabled=\"false\" /><Headers /><RequestBodyFile /><ClientCertificate Enabled=\"false\" /></Request>"
                + "<ResponseTests>" + responseTests + "</ResponseTests><ExpectedHTTPStatuses>200</ExpectedHTTPStatuses></WebService>";
        }

        /// <summary>
        /// Callback for each listener request. It arms BeginGetContext again right after taking the
        /// context, so other requests are accepted while this one sleeps or hangs.
        /// </summary>
        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(Answer, null);
            }
            catch (Exception)
            {
                // Once the listener is closed, e.g. by Dispose, EndGetContext throws; returning
                // here stops the callback chain.
                return;
            }

            var path = context.Request.Url.AbsolutePath;
            string body = null;
            if (path.EndsWith("/status.json")) body = "{\"status\":\"up\"}";
            else if (path.EndsWith("/down.json")) body = "{\"status\":\"down\"}";
            else if (path.EndsWith("/slow")) { Thread.Sleep(300); body = "{}"; }
            else if (path.EndsWith("/hang")) return;

            // A null body means an unknown path, answered 404 with "not found".
            context.Response.StatusCode = body == null ? 404 : 200;
            var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            // Stops the API first, then the coordinator's polling, then the listener those
            // services call.
            Api.Dispose();
            _coordinator.Stop();
            _listener.Close();
        }
    }

    public class WebServicesApiTests : IClassFixture<WebServicesAgent>
    {
        private readonly WebServicesAgent _agent;

        public WebServicesApiTests(WebServicesAgent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void SourceRatesEachServiceByItsAnswer()
        {
            // Waits until all four services have been called once.
            var resources = _agent.Resources(4);

            Assert.Equal(ResourceStatusCode.Ok, Status(resources, "Status"));
            Assert.Equal(ResourceStatusCode.Warning, Status(resources, "Slow"));
            Assert.Equal(ResourceStatusCode.Error, Status(resources, "Orders"));
            // Orders' log text is expected to start with the 404 status the listener answers.
            Assert.StartsWith("HTTP status 404", (string)resources.Single(r => (string)r["Name"] == "Orders")["LogText"]);
            Assert.Equal(ResourceStatusCode.Error, Status(resources, "Down"));
        }

        [Fact]
        public void SavedConfigurationIsWatchedAndExported()
        {
            _agent.Resources(4);
            // Kept so the finally block can import it back, leaving the four services for the
            // other tests on this fixture.
            var original = File.ReadAllText(WebServicesAgent.SettingsFile);
            try
            {
                var settings = _agent.Settings(_agent.Service("Status", "status.json", 10000, ""));
                // The saved body is JSON with Environment and the XML as Settings.
                _agent.Api.Post("SaveConfiguration", new JObject { ["Environment"] = "Test", ["Settings"] = settings }.ToString());

                Assert.Equal("Status", (string)_agent.Resources(1)[0]["Name"]);
                // The exported item's Data is itself a JSON string; its Settings must equal the
                // saved XML exactly.
                var exported = JObject.Parse((string)_agent.Api.Get("exportconfiguration")["Collection"]["Items"][0]["Data"]);
                Assert.Equal(settings, (string)exported["Settings"]);
            }
            finally
            {
                _agent.Api.Post("ImportConfiguration", new JObject { ["Environment"] = "Test", ["Settings"] = original }.ToString());
            }

            // After the import the source is expected to be back to four services.
            Assert.Equal(4, _agent.Resources(4).Count);
        }

        [Fact]
        public void AHangingServiceLeavesTheOthersOnItsHostOk()
        {
            _agent.Resources(4);
            // Both workers point at the same listener; the hanging one gets no answer and times
            // out after 2 s.
            var hanging = _agent.Worker("Hanging", "hang", out var hangingResource);
            var beside = _agent.Worker("Beside the hanging one", "status.json", out var besideResource);

            // Three rounds, each checking the hanging service first, to show the one beside it
            // stays Ok on repeated polls.
            for (var poll = 0; poll < 3; poll++)
            {
                hanging.Check();
                beside.Check();

                Assert.Equal(ResourceStatusCode.Error, hangingResource.StatusCode);
                Assert.Equal(ResourceStatusCode.Ok, besideResource.StatusCode);
            }
        }

        [Fact]
        public void MetricsGiveTheResponseTimes()
        {
            _agent.Resources(4);

            Assert.Contains("Status", _agent.Api.Get("Metrics")["Collection"]["Items"].Select(i => (string)i["Data"]["Name"]));
            // The graph is asked for by the names in the settings XML: Status, Web Service and
            // Shop.
            var graph = _agent.Api.Get("Metrics_Graph?resourceName=Status&categoryName=Web%20Service&applicationName=Shop")["Collection"]["Items"][0]["Data"];
            Assert.True((double)graph["Datasets"][0]["data"][0] > 0);
            // Every label is expected to have a matching data point in the first dataset.
            Assert.Equal(graph["Labels"].Count(), graph["Datasets"][0]["data"].Count());
        }

        private static ResourceStatusCode Status(JArray resources, string name)
        {
            // Single throws if the name is missing or appears twice; the int status is cast to
            // ResourceStatusCode.
            return (ResourceStatusCode)(int)resources.Single(r => (string)r["Name"] == name)["StatusCode"];
        }
    }
}
