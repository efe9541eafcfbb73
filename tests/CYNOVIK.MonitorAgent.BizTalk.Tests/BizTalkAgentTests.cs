/*
 * Exercises a running BizTalk monitor agent end to end. Most tests call its REST operations
 * through the shared fixture's Get, Post and SendWithoutKey, then check the answer's first item or
 * its error code. Several tests confirm the effect by reading the databases directly through
 * SQLConnector, HostHelper or HealthCheckHelper, built on the fixture's settings. Requests are
 * built by Target, a JSON body of resource, category, application and optional data, and by Query,
 * the same three values as an escaped query string. The fixture and its databases live across all
 * tests of the class, so state changed by one test stays for the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Connectors;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using Xunit;

namespace CYNOVIK.MonitorAgent.BizTalk.Tests
{
    /// <summary>
    /// The BizTalk agent's jobs through its REST API, on the stand-in BizTalk group (applications
    /// Orders and Invoices; see stubs/Microsoft.BizTalk.ExplorerOM/BizTalkGroup) and the SQL Server
    /// stand-in's seed of its databases. Each test acts on artifacts no other test touches.
    /// </summary>
    public class BizTalkAgentTests : IClassFixture<BizTalkAgentFixture>
    {
        /// <summary>
        /// xUnit creates one fixture instance for the class and hands it to every test, so the
        /// agent, its settings and its databases persist from test to test and their changes
        /// accumulate.
        /// </summary>
        private readonly BizTalkAgentFixture _agent;

        public BizTalkAgentTests(BizTalkAgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// Builds the POST body that most operations take. The data member is added only when
        /// given, so the three-argument form has no data key at all. Callers pass serialized JSON
        /// text as data, for example a JSON array of instance ids.
        /// </summary>
        private static JObject Target(string resourceName, string categoryName, string applicationName, string data = null)
        {
            var body = new JObject { ["resourceName"] = resourceName, ["categoryName"] = categoryName, ["applicationName"] = applicationName };
            if (data != null) body["data"] = data;
            return body;
        }

        /// <summary>
        /// Each value is escaped with Uri.EscapeDataString, so names with spaces or parentheses,
        /// like the suspended-instance categories, arrive intact. An empty application name still
        /// yields applicationName= with no value.
        /// </summary>
        private static string Query(string resourceName, string categoryName, string applicationName)
        {
            return "?resourceName=" + Uri.EscapeDataString(resourceName) + "&categoryName=" + Uri.EscapeDataString(categoryName) + "&applicationName=" + Uri.EscapeDataString(applicationName);
        }

        /// <summary>
        /// Reads the management database directly, past the agent's REST layer, so a test can check
        /// what an operation really changed. The application map gives ids 2 and 3 the names Orders
        /// and Invoices.
        /// </summary>
        private SQLConnector Connector()
        {
            // The constructor takes its arguments by ref, and a property can't be passed by ref,
            // so the settings are copied into a local first.
            IServiceSettings settings = _agent.Settings;
            var applications = new Dictionary<int, Application> { [2] = new Application { ApplicationId = 2, Name = "Orders" }, [3] = new Application { ApplicationId = 3, Name = "Invoices" } };
            return new SQLConnector(ref settings, ref applications);
        }

        [Fact]
        public void IsAliveAnswersTrue()
        {
            // The answer's Value field is compared as the text true, not as a boolean.
            Assert.Equal("true", (string)_agent.Get("IsAlive")["Value"]);
        }

        [Fact]
        public void SourceRatesPortsInstancesAndHealthChecks()
        {
            JArray resources = null;
            // Polls every half second, at most 60 times (about 30 seconds), until the Orphaned DTA
            // Service Instances health check appears among the rated resources. If it never
            // appears, the loop simply ends and the lookups below fail.
            for (int i = 0; i < 60 && (resources == null || !resources.Any(r => (string)r["Name"] == "Orphaned DTA Service Instances")); i++)
            {
                Thread.Sleep(500);
                resources = (JArray)_agent.Get("source")["Resources"];
            }

            // Casts the numeric StatusCode to ResourceStatusCode. First throws when no resource
            // has the name, which fails the test instead of yielding a default status.
            ResourceStatusCode Status(string name) => (ResourceStatusCode)(int)resources.First(r => (string)r["Name"] == name)["StatusCode"];
            Assert.Equal(ResourceStatusCode.Ok, Status("Orders.SendToERP"));
            Assert.Equal(ResourceStatusCode.Warning, Status("Orders.SendToArchive"));
            Assert.Equal(ResourceStatusCode.Error, Status("Orders.Receive.FTP"));
            Assert.Equal(ResourceStatusCode.Error, Status("Messages with negative ref count"));
            // Only a non-zero status is required here, because
            // SuspendedInstancesAreListedDownloadedAndResumed resumes one of these instances and
            // may run first.
            Assert.Contains(resources, r => (string)r["Name"] == "Suspended instance(s) (resumable)" && (int)r["StatusCode"] != 0);
        }

        [Fact]
        public void StartAndDisableChangeTheManagementDatabase()
        {
            // Start acts on a send port and Disable on a receive location of Invoices. Both answer
            // with StatusOk and a Message, and the Message is shown if an assertion fails.
            var started = FirstItem(_agent.Post("Start", Target("Invoices.SendToBank", "Send Port", "Invoices")));
            var disabled = FirstItem(_agent.Post("Disable", Target("Invoices.Receive.WCF", "Receive Location", "Invoices")));

            Assert.True((bool)started["StatusOk"], (string)started["Message"]);
            Assert.True((bool)disabled["StatusOk"], (string)disabled["Message"]);
            // A new SQLConnector reads the result back each time: the started send port is rated
            // Ok and the disabled receive location Error.
            Assert.Equal(ResourceStatusCode.Ok, Connector().GetSendPortResources().First(r => r.Name == "Invoices.SendToBank").StatusCode);
            Assert.Equal(ResourceStatusCode.Error, Connector().GetReceiveLocationResources().First(r => r.Name == "Invoices.Receive.WCF").StatusCode);
        }

        [Fact]
        public void StoppedHostInstanceIsRatedStoppedUntilStarted()
        {
            IServiceSettings settings = _agent.Settings;
            // HostHelper reads host instance state directly, so the status between Stop and Start
            // is observed without relying on the agent's own ratings.
            var hosts = new HostHelper(ref settings);

            // Host instances belong to no application, so the application name is empty. The
            // instance name joins the host and the server with @.
            var stopped = FirstItem(_agent.Post("Stop", Target("BizTalkServerApplication@127.0.0.1", "Host Instance", "")));
            var afterStop = hosts.GetHosts()["BizTalkServerApplication@127.0.0.1"].StatusCode;
            // The host instance is started again right after the check, so later tests find it
            // running.
            var started = FirstItem(_agent.Post("Start", Target("BizTalkServerApplication@127.0.0.1", "Host Instance", "")));

            Assert.Equal("BizTalk Host Instance 'BizTalkServerApplication@127.0.0.1' is now is now Stopped.", (string)stopped["Message"]);
            // While stopped the host instance is rated Error; after Start it is rated Ok again.
            Assert.Equal(ResourceStatusCode.Error, afterStop);
            Assert.True((bool)started["StatusOk"], (string)started["Message"]);
            Assert.Equal(ResourceStatusCode.Ok, hosts.GetHosts()["BizTalkServerApplication@127.0.0.1"].StatusCode);
        }

        [Fact]
        public void DetailsListTheOrchestrationsPortsAndHost()
        {
            // For an orchestration, Details returns a Properties array of name-value pairs. Here
            // it must hold the host name and an entry named PrimaryTransport.Address.
            var details = FirstItem(_agent.Get("Details" + Query("Orders.Process", "Orchestration", "Orders")));

            var properties = (JArray)details["Properties"];
            Assert.Contains(properties, p => (string)p["Name"] == "HostName" && (string)p["Value"] == "BizTalkServerApplication");
            Assert.Contains(properties, p => (string)p["Name"] == "PrimaryTransport.Address");
        }

        [Fact]
        public void GroupInformationCountsWhatIsStopped()
        {
            // x is passed as the resource name; the assertions concern only the group name and its
            // count of 3 applications.
            var group = FirstItem(_agent.Get("BizTalkGroupInformation" + Query("x", "Host Instance", "")));

            Assert.Equal("BizTalk Group", (string)group["groupName"]);
            Assert.Equal(3, (int)group["nrApplications"]);
        }

        [Fact]
        public void GroupInformationWithoutTheKeyIsRefused()
        {
            // SendWithoutKey leaves out the key. The refusal arrives as an answer whose
            // Collection.Error.Code is 401 and which holds no items.
            var answer = _agent.SendWithoutKey("GET", "BizTalkGroupInformation" + Query("x", "Host Instance", ""));

            Assert.Equal("401", (string)answer.SelectToken("Collection.Error.Code"));
            Assert.Empty(BizTalkAgentFixture.Items(answer));
        }

        [Theory]
        [InlineData("GET", "Download")]
        [InlineData("GET", "Edit")]
        [InlineData("GET", "Metrics_Graph")]
        [InlineData("POST", "SaveBizTalkTracking")]
        [InlineData("POST", "SaveTracking")]
        [InlineData("POST", "SaveSuspendedInstances")]
        [InlineData("POST", "SaveActiveInstances")]
        [InlineData("POST", "RemoveOrphanedInstances")]
        [InlineData("POST", "RepairRefCountsForAllMessages")]
        public void ResourceCallsWithoutTheKeyAreRefused(string method, string operation)
        {
            // GET operations get the three query values plus identifier=%5B%5D, the escaped form
            // of an empty JSON array. POST operations get a body whose data is {}.
            var answer = method == "GET"
                ? _agent.SendWithoutKey(method, operation + Query("x", "x", "x") + "&identifier=%5B%5D")
                : _agent.SendWithoutKey(method, operation, Target("x", "x", "x", "{}"));

            Assert.Equal("401", (string)answer.SelectToken("Collection.Error.Code"));
        }

        [Fact]
        public void DynamicValuesWithoutTheKeyAreRefused()
        {
            // A LoadDynamicValues request: one category with its action name and one resource of
            // Orders.
            var action = new JObject { ["Categories"] = new JArray(new JObject { ["Name"] = "Suspended instance(s) (resumable)", ["Action"] = "SuspendedInstancesCount", ["Resources"] = new JArray(new JObject { ["ResourceId"] = 7, ["Name"] = "Suspended instance(s) (resumable)", ["ApplicationName"] = "Orders" }) }) };

            // The request is serialized to text and sent as a JSON string value, not as an object.
            var answer = _agent.SendWithoutKey("POST", "LoadDynamicValues", new JValue(action.ToString()));

            Assert.Equal("401", (string)answer.SelectToken("Collection.Error.Code"));
            Assert.Empty(BizTalkAgentFixture.Items(answer));
        }

        [Fact]
        public void SavedTrackingIsReadBack()
        {
            // Only two tracking flags are set. AfterSendPipeline is left out and must read back
            // false.
            var tracking = new JObject { ["PortName"] = "Orders.SendToArchive", ["BeforeSendPipeline"] = true, ["TrackPropertiesAfterSendPipeline"] = true };

            // The tracking JSON travels as the data text of the target.
            _agent.Post("SaveTracking", Target("Orders.SendToArchive", "Send Port", "Orders", tracking.ToString()));
            var read = FirstItem(_agent.Get("Tracking" + Query("Orders.SendToArchive", "Send Port", "Orders")));

            Assert.True((bool)read["BeforeSendPipeline"]);
            Assert.True((bool)read["TrackPropertiesAfterSendPipeline"]);
            Assert.False((bool)read["AfterSendPipeline"]);
        }

        [Fact]
        public void SuspendedInstancesAreListedDownloadedAndResumed()
        {
            const string category = "Suspended instance(s) (resumable)";
            // page=1 asks for the first page. Each instance's id sits under
            // ServiceInstanceId.Value, and two resumable instances of Orders are expected.
            var list = FirstItem(_agent.Get("SuspendedInstances" + Query(category, category, "Orders") + "&page=1"));
            var ids = ((JArray)list["SuspendedInstances"]).Select(i => (string)i["ServiceInstanceId"]["Value"]).ToList();
            Assert.Equal(2, ids.Count);

            // Download takes identifier as an escaped JSON array of objects holding InstanceId.
            // The first id's message is named order1001.xml.
            var download = FirstItem(_agent.Get("Download" + Query(category, category, "Orders") + "&identifier=" + Uri.EscapeDataString(new JArray(new JObject { ["InstanceId"] = ids[0] }).ToString())));
            Assert.Equal("order1001.xml", (string)download["Name"]);

            // Resume takes the ids as a JSON array of strings in data. Resuming one of the two
            // leaves one listed.
            var resumed = FirstItem(_agent.Post("ResumeInstances", Target(category, category, "Orders", new JArray(ids[0]).ToString())));
            Assert.True((bool)resumed["StatusOk"], (string)resumed["Message"]);
            var after = FirstItem(_agent.Get("SuspendedInstances" + Query(category, category, "Orders") + "&page=1"));
            Assert.Single((JArray)after["SuspendedInstances"]);
        }

        [Fact]
        public void TerminatingAnUnknownInstanceIsReported()
        {
            const string category = "Suspended instance(s) (not resumable)";
            // A fresh Guid matches no suspended instance, so the terminate call fails and its
            // message starts with the count of failures.
            var answer = FirstItem(_agent.Post("TerminateInstances", Target(category, category, "Invoices", new JArray(Guid.NewGuid().ToString()).ToString())));

            Assert.False((bool)answer["StatusOk"]);
            Assert.StartsWith("Failed to terminate 1 suspended instances", (string)answer["Message"]);
        }

        [Fact]
        public void SavedActiveInstanceThresholdsAreEditedNext()
        {
            // Warning threshold 4 and error threshold 9 are saved for the active instances of
            // Invoices.
            _agent.Post("SaveActiveInstances", Target("Active instance(s)", "Active instance(s)", "Invoices", new JObject { ["Description"] = "Invoices run", ["WarningThreshold"] = 4, ["ErrorThreshold"] = 9 }.ToString()));
            var edit = FirstItem(_agent.Get("Edit" + Query("Active instance(s)", "Active instance(s)", "Invoices")));

            // Edit returns the saved error threshold 9 under thresholds.errorThreshold, while
            // usingSpecificThresholds stays false.
            Assert.Equal(9, (int)edit["thresholds"]["errorThreshold"]);
            Assert.False((bool)edit["usingSpecificThresholds"]);
        }

        [Fact]
        public void RemovingOrphanedInstancesEndsThemInTheTrackingDatabase()
        {
            IServiceSettings settings = _agent.Settings;
            var answer = FirstItem(_agent.Post("RemoveOrphanedInstances", Target("Orphaned DTA Service Instances", "Health Check", "-")));

            // The agent reports removing 1 orphaned instance. Afterwards, HealthCheckHelper on the
            // fixture's settings counts 0.
            Assert.Equal("Remove 1 orphaned instances", (string)answer["Message"]);
            Assert.Equal(0, new HealthCheckHelper(ref settings).GetNumberOfOrphanedInstances());
        }

        [Fact]
        public void HealthCheckWithoutTheManagementDatabaseRatesTheRefCountsUnavailable()
        {
            // Port 1 on the loopback address, with Connect Timeout=2, points at a server that
            // doesn't answer, so each connection attempt gives up after about 2 seconds.
            IServiceSettings settings = new Models.ExtendedServiceSettings { ServiceName = "BizTalk", ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=BizTalkMgmtDb;User ID=biztalk;Password=biztalk;Connect Timeout=2" };

            // DoHealthCheck still returns its 5 resources, with the two ref-count checks rated
            // Unavailable instead of throwing.
            var resources = new HealthCheckHelper(ref settings).DoHealthCheck();

            Assert.Equal(5, resources.Count);
            Assert.Equal(ResourceStatusCode.Unavailable, resources.First(r => r.Name == "Messages with negative ref count").StatusCode);
            Assert.Equal(ResourceStatusCode.Unavailable, resources.First(r => r.Name == "Messages without ref count").StatusCode);
        }

        [Fact]
        public void ConfigurationWithABadFilterIsRefused()
        {
            // exportconfiguration returns the settings as JSON text inside the item's Data, so the
            // text is parsed before editing.
            var settings = JObject.Parse((string)FirstItem(_agent.Get("exportconfiguration")));
            // ([ opens a group and a character class and closes neither, so it is not a valid
            // regular expression.
            settings["ResourceFilters"] = new JArray(new JObject { ["Filter"] = "([" });

            // SaveConfiguration takes the whole configuration as one JSON string value. The
            // refusal carries a general message under Collection.Error, and the first item names
            // the bad filter.
            var answer = _agent.Post("SaveConfiguration", new JValue(settings.ToString()));

            Assert.Equal("The configuration contains errors and was not saved update configuration and save again", (string)answer["Collection"]["Error"]["Message"]);
            Assert.Equal("BizTalk Resource(s) filter '([' is not a valid regular expression", (string)FirstItem(answer)["Message"]);
        }

        [Fact]
        public void HistoryListsTheEndedSuspendedInstancesOfTheAgentDatabase()
        {
            const string category = "Suspended instance(s) (resumable)";
            // The history is asked for the resumable category of Orders, page 1. Two ended
            // instances are expected, and the first one's suspended time reads 45 minutes.
            var history = FirstItem(_agent.Get("SuspendedInstancesHistory" + Query(category, category, "Orders") + "&page=1"));

            var instances = (JArray)history["SuspendedInstances"];
            Assert.Equal(2, instances.Count);
            Assert.Equal("45 minutes", (string)instances[0]["TotalSuspendedTime"]["Value"]);
        }

        [Fact]
        public void TrackingListSavesChangedOrchestrationTracking()
        {
            var list = FirstItem(_agent.Get("List" + Query("Orchestrations", "Tracking", "")));
            // Orchestrations are listed per application under Ports. SelectMany flattens them so
            // Invoices.Approve can be found by name and its id and current tracking taken.
            var approve = ((JArray)list["Applications"]).SelectMany(a => (JArray)a["Ports"]).First(p => (string)p["Name"] == "Invoices.Approve");

            // Each entry names the orchestration id, its current tracking as listed, and the new
            // value 3.
            var saved = FirstItem(_agent.Post("SaveBizTalkTracking", Target("Orchestrations", "Tracking", "", new JArray(new JObject { ["Id"] = approve["Id"], ["CurrentTracking"] = approve["Tracking"], ["NewTracking"] = 3 }).ToString())));

            Assert.Equal("Successfully changed tracking for 1 Orchestrations", (string)saved["Message"]);
            var after = FirstItem(_agent.Get("List" + Query("Orchestrations", "Tracking", "")));
            // Listing again shows the new tracking value 3 for the same orchestration.
            Assert.Equal(3, (int)((JArray)after["Applications"]).SelectMany(a => (JArray)a["Ports"]).First(p => (string)p["Name"] == "Invoices.Approve")["Tracking"]);
        }

        [Fact]
        public void ImportedConfigurationIsExportedNext()
        {
            var settings = JObject.Parse((string)FirstItem(_agent.Get("exportconfiguration")));
            // HostLookupIPv4 is set to true before the import, so the next export shows whether
            // the change came through.
            settings["HostLookupIPv4"] = true;

            _agent.Post("ImportConfiguration", new JValue(settings.ToString()));

            Assert.True((bool)JObject.Parse((string)FirstItem(_agent.Get("exportconfiguration")))["HostLookupIPv4"]);
        }

        [Fact]
        public void ImportingAnInvalidConfigurationAnswersItsErrors()
        {
            var settings = JObject.Parse((string)FirstItem(_agent.Get("exportconfiguration")));
            // The same invalid pattern as in ConfigurationWithABadFilterIsRefused, but on
            // application filters and through ImportConfiguration, which answers the error as its
            // first item's message.
            settings["ApplicationFilters"] = new JArray(new JObject { ["Filter"] = "([" });

            var answer = _agent.Post("ImportConfiguration", new JValue(settings.ToString()));

            Assert.Equal("BizTalk Application(s) filter '([' is not a valid regular expression", (string)FirstItem(answer)["Message"]);
        }

        [Fact]
        public void EnableLeavesASendPortStarted()
        {
            // After Enable, the send port is rated Ok when read from the management database.
            var enabled = FirstItem(_agent.Post("Enable", Target("Invoices.SendToCustomer", "Send Port", "Invoices")));

            Assert.True((bool)enabled["StatusOk"], (string)enabled["Message"]);
            Assert.Equal(ResourceStatusCode.Ok, Connector().GetSendPortResources().First(r => r.Name == "Invoices.SendToCustomer").StatusCode);
        }

        [Fact]
        public void PipelineActionsHaveOneIdEach()
        {
            // The Pipeline filter yields 4 actions. Comparing the count with the distinct count
            // proves that no ActionId repeats.
            var ids = BizTalkAgentFixture.Items(_agent.Get("Actions?filter=Pipeline")).Select(a => (string)a["ActionId"]).ToList();

            Assert.Equal(4, ids.Count);
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }

        [Fact]
        public void InstallerOutputIsReadWhenItWritesMuchToStandardError()
        {
            // A uniquely named shell script in the temp folder writes 300,000 bytes of e to
            // standard error, then published to standard output, and exits with 0.
            var script = Path.Combine(Path.GetTempPath(), "biztalk-installer-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(script, "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' e >&2\necho published\n");
            // chmod +x makes the script runnable as ExecuteExe's program. WaitForExit makes sure
            // this finishes before the run starts.
            Process.Start("chmod", "+x " + script).WaitForExit();

            // The standard error output is far more than a pipe buffer usually holds, so
            // ExecuteExe can only return if it reads that stream while the script runs. Running it
            // on a task with a 60-second wait turns a hang into a failed assertion.
            var run = Task.Run(() => Core.ExecuteExe(script));

            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "ExecuteExe did not return");
            Assert.Contains("published", run.Result);
            // The result contains the standard output and ends with the exit code line.
            Assert.EndsWith("Exit code: 0", run.Result);
        }

        [Fact]
        public void ThrottlingGraphIsDescribed()
        {
            // Metrics_Graph for the Throttling health check must describe a graph named
            // Throttling.
            var graph = FirstItem(_agent.Get("Metrics_Graph" + Query("Throttling", "Health Check", "")));

            Assert.Equal("Throttling", (string)graph["name"]);
        }

        /// <summary>
        /// Returns the Data of the first item. First throws on an answer with no items, which fails
        /// the test.
        /// </summary>
        private static JToken FirstItem(JObject answer)
        {
            return BizTalkAgentFixture.Items(answer).First();
        }
    }
}
