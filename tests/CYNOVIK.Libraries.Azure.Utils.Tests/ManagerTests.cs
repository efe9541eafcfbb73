/*
 * Tests the Azure managers against a LocalServer. xUnit builds a new instance for each test, so
 * each test gets its own server and a connection whose login and management endpoints both point
 * at it; Dispose stops that server. A test sets canned JSON for the routes a manager should call,
 * runs the manager, then checks the models it returns and the requests the server recorded.
 */
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs;
using CYNOVIK.Libraries.Model.Api.v2;
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace CYNOVIK.Libraries.Azure.Utils.Tests
{
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// Resource routes of the managers built with "sub" and "rg" start with this path.
        /// LocalServer matches paths exactly, so a route that differs by one character gives 404.
        /// </summary>
        private const string Rg = "/subscriptions/sub/resourceGroups/rg/providers/";
        private readonly LocalServer _server = new LocalServer();
        /// <summary>
        /// Not readonly, because the managers take it by ref.
        /// </summary>
        private AzureConnectionManager _connection;

        public ManagerTests()
        {
            // Token requests go to "<server>/tenant/oauth2/token", which LocalServer answers by
            // default with the token "tok".
            _connection = new AzureConnectionManager("tenant", "client", "secret") { ManagementEndpoint = _server.Url, LoginEndpoint = _server.Url };
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void GetSubscriptions_SignsInOnceAndSendsTheToken()
        {
            _server.Set("GET /subscriptions", "{\"value\":[{\"subscriptionId\":\"sub\",\"displayName\":\"Prod\"}]}");
            var manager = new SubscriptionsManager(ref _connection);

            // The first call signs in; the second must reuse that token, so only one token POST
            // may be recorded.
            manager.GetSubscriptions();
            var subscriptions = manager.GetSubscriptions();

            Assert.Equal("Prod", subscriptions.Single().displayName);
            Assert.Single(_server.Requests, r => r.StartsWith("POST /tenant/oauth2/token"));
            // The last request is the second GET, and it must carry the token from the default
            // token body.
            Assert.EndsWith("Bearer tok", _server.Requests.Last());
        }

        [Fact]
        public void FailedRead_ThrowsWithTheServiceAnswer()
        {
            // A 403 answer must come back as an ApiResponseException that holds both the status
            // and the body the service sent.
            _server.Set("GET /subscriptions", "{\"error\":\"denied\"}", 403);

            var error = Assert.Throws<ApiResponseException>(() => new SubscriptionsManager(ref _connection).GetSubscriptions());

            Assert.Equal(HttpStatusCode.Forbidden, error.Response.StatusCode);
            Assert.Contains("denied", error.Response.Body);
        }

        [Fact]
        public void WebSitesAndWebJobs_AreReadAndUnknownJobTypesLeftOut()
        {
            _server.Set("GET " + Rg + "Microsoft.Web/sites", "{\"value\":[{\"name\":\"site1\",\"kind\":\"app\",\"properties\":{\"state\":\"Running\"}}]}");
            // Three jobs are served: a triggered one, a continuous one and one of type "other".
            // The test expects two jobs, so the manager must leave out the unknown type.
            _server.Set("GET " + Rg + "Microsoft.Web/sites/site1/webjobs", "{\"value\":[" +
                "{\"properties\":{\"name\":\"nightly\",\"type\":\"triggered\",\"settings\":{\"schedule\":\"0 0 1 * * *\"},\"latest_run\":{\"status\":\"Failed\",\"start_time\":\"2020-01-02T03:04:05Z\",\"duration\":\"00:01:30\"}}}," +
                "{\"properties\":{\"name\":\"loop\",\"type\":\"continuous\",\"status\":\"Running\"}},{\"properties\":{\"name\":\"odd\",\"type\":\"other\"}}]}");
            var manager = new WebSitesManager(ref _connection, "sub", "rg", "Prod");

            var site = manager.GetAll().Single();
            var jobs = manager.GetAllWebJobs(site.name);

            // subscriptionName comes from the "Prod" passed to the manager, not from the JSON.
            Assert.Equal(new[] { "Running", "Prod" }, new[] { site.state, site.subscriptionName });
            Assert.Equal(2, jobs.Count);
            var triggered = (WebJobTriggered)jobs[0];
            // The latest run's duration "00:01:30" must parse to 90 seconds. The schedule comes
            // from settings.schedule, which sits under properties.
            Assert.Equal(TimeSpan.FromSeconds(90), triggered.latest_run.duration);
            Assert.Equal("0 0 1 * * *", triggered.schedule);
            Assert.Equal("Running", ((WebJobContinuous)jobs[1]).status);
        }

        [Fact]
        public void TriggeredWebJobOutput_IsReadThroughItsHistory()
        {
            // history_url points back at this server, so the manager must follow the URL the job
            // gives.
            _server.Set("GET " + Rg + "Microsoft.Web/sites/site1/triggeredwebjobs/nightly", "{\"properties\":{\"name\":\"nightly\",\"type\":\"triggered\",\"history_url\":\"{base}scm/history\"}}");
            // The history holds r2 and r1, and only r1 has an output_url. Output is found by
            // looking up the run id in this history.
            _server.Set("GET /scm/history", "{\"runs\":[{\"id\":\"r2\",\"status\":\"Failed\"},{\"id\":\"r1\",\"status\":\"Success\",\"output_url\":\"{base}scm/r1/output_log.txt\"}]}");
            _server.Set("GET /scm/r1/output_log.txt", "job said hello");
            var manager = new WebSitesManager(ref _connection, "sub", "rg", "Prod");

            Assert.Equal(2, manager.GetTriggeredWebJobHistory("site1", "nightly").Count);
            Assert.Equal("job said hello", manager.GetTriggeredWebJobOutput("site1", "nightly", "r1"));
            // r9 is not in the history, so reading its output must fail. Any exception type
            // passes.
            Assert.ThrowsAny<Exception>(() => manager.GetTriggeredWebJobOutput("site1", "nightly", "r9"));
        }

        [Fact]
        public void WebJobActions_ReportWhetherTheServiceAccepted()
        {
            // The run route answers 200 with an empty body, so the call returns true and gives no
            // alert. The stop route answers 409, so the call returns false.
            _server.Set("POST " + Rg + "Microsoft.Web/sites/site1/triggeredwebjobs/nightly/run", "");
            _server.Set("POST " + Rg + "Microsoft.Web/sites/site1/continuouswebjobs/loop/stop", "busy", 409);
            var manager = new WebSitesManager(ref _connection, "sub", "rg", "Prod");

            string alert;
            Assert.True(manager.RunTriggeredWebJob("site1", "nightly", out alert, null));
            Assert.Null(alert);
            Assert.False(manager.StopContinuousWebJob("site1", "loop"));
        }

        [Fact]
        public void LogicAppRuns_FollowNextLinkNewestFirst()
        {
            _server.Set("GET " + Rg + "Microsoft.Logic/workflows", "{\"value\":[{\"name\":\"la1\",\"properties\":{\"state\":\"Enabled\"}}]}");
            // The first page holds run2 and a nextLink to /page2, which holds run1. The default
            // read must follow that link and keep page order: run2, then run1.
            _server.Set("GET " + Rg + "Microsoft.Logic/workflows/la1/runs", "{\"value\":[{\"name\":\"run2\",\"properties\":{\"status\":\"Failed\",\"error\":{\"message\":\"boom\"}}}],\"nextLink\":\"{base}page2\"}");
            _server.Set("GET /page2", "{\"value\":[{\"name\":\"run1\",\"properties\":{\"status\":\"Succeeded\",\"correlation\":{\"clientTrackingId\":\"c1\"}}}]}");
            var manager = new LogicAppsManager(ref _connection, "sub", "rg", "Prod");

            var app = manager.GetLogicApps().Single();
            var runs = manager.GetLogicAppRunsByName(app.name);

            // The JSON has no resource group, so resourceGroup must come from the "rg" given to
            // the manager.
            Assert.Equal(new[] { "Enabled", "rg" }, new[] { app.state, app.resourceGroup });
            Assert.Equal(new[] { "run2", "run1" }, runs.Select(r => r.name));
            Assert.Equal(new[] { "boom", "c1" }, new[] { runs[0].errorMessage, runs[1].correlationId });
            // DESC reverses that order and gives run1, then run2.
            Assert.Equal(new[] { "run1", "run2" }, manager.GetLogicAppRunsByName("la1", orderBy: OrderByEnum.DESC).Select(r => r.name));
            // With firstListOnly, only the first page is read. That page holds one run, because
            // LocalServer ignores the filter.
            Assert.Single(manager.GetLogicAppRunsByName("la1", status: "Failed", firstListOnly: true));
            // The status filter must go in the query string, which is recorded and URL-escaped, so
            // the entry is unescaped before the check.
            Assert.Contains("Failed", Uri.UnescapeDataString(_server.Requests.Last()));
        }

        [Fact]
        public void LogicAppOperations_AreReadForARun()
        {
            // The manager flattens nested fields: inputsLink.uri becomes inputsLink and
            // correlation.actionTrackingId becomes trackingId.
            _server.Set("GET " + Rg + "Microsoft.Logic/workflows/la1/runs/run1/actions", "{\"value\":[{\"name\":\"Send\",\"properties\":{\"status\":\"Succeeded\",\"repetitionCount\":2,\"inputsLink\":{\"uri\":\"http://in\"},\"correlation\":{\"actionTrackingId\":\"t1\"}}}]}");

            var operation = new LogicAppsManager(ref _connection, "sub", "rg", "Prod").GetLogicAppOperations("la1", "run1").Single();

            Assert.Equal(new[] { "Send", "Succeeded", "http://in", "t1" }, new[] { operation.name, operation.status, operation.inputsLink, operation.trackingId });
            Assert.Equal(2, operation.repetitionCount);
        }

        [Fact]
        public void EnableAndDisableLogicApp()
        {
            // Only the enable route is set. The disable request gets 404, so DisableLogicApp
            // returns false, yet the request is still recorded.
            _server.Set("POST " + Rg + "Microsoft.Logic/workflows/la1/enable", "");
            var manager = new LogicAppsManager(ref _connection, "sub", "rg", "Prod");

            Assert.True(manager.EnableLogicApp("la1"));
            Assert.False(manager.DisableLogicApp("la1"));
            Assert.Contains(_server.Requests, r => r.StartsWith("POST " + Rg + "Microsoft.Logic/workflows/la1/disable"));
        }

        [Fact]
        public void ServiceBus_NamespacesPoliciesKeysAndQueues()
        {
            // The second namespace, "bare", has no properties. Single() then passes only if the
            // manager leaves it out.
            _server.Set("GET " + Rg + "Microsoft.ServiceBus/namespaces", "{\"value\":[{\"name\":\"ns1\",\"properties\":{\"status\":\"Active\"}},{\"name\":\"bare\"}]}");
            _server.Set("GET " + Rg + "Microsoft.ServiceBus/namespaces/ns1/AuthorizationRules", "{\"value\":[{\"name\":\"Root\",\"properties\":{\"rights\":[\"Listen\"]}}]}");
            _server.Set("POST " + Rg + "Microsoft.ServiceBus/namespaces/ns1/AuthorizationRules/Root/listKeys", "{\"keyName\":\"Root\",\"primaryKey\":\"pk\"}");
            _server.Set("GET " + Rg + "Microsoft.ServiceBus/namespaces/ns1/queues", "{\"value\":[{\"name\":\"q1\",\"properties\":{\"messageCount\":3,\"status\":\"Active\",\"maxSizeInMegabytes\":1024,\"defaultMessageTimeToLive\":\"14.00:00:00\",\"countDetails\":{\"deadLetterMessageCount\":2}}}]}");
            var manager = new ServiceBusManager(ref _connection, "sub", "rg", "Prod");

            var ns = manager.GetAllNamespaces().Single();
            var policy = manager.GetServiceBusPolicyKeyList(ns.name, manager.GetServiceBusPolicies(ns.name).Single());
            var queue = manager.GetQueues(ns.name).Single();

            // The connection string is built from the namespace name with the keyName and
            // primaryKey that listKeys returned.
            Assert.Equal("Endpoint=sb://ns1.servicebus.windows.net/;SharedAccessKeyName=Root;SharedAccessKey=pk", policy.ConnectionStringFromPrimaryKey);
            // The dead-letter count comes from properties.countDetails.deadLetterMessageCount, and
            // messageCount from properties.
            Assert.Equal(new[] { 3, 2 }, new[] { queue.messageCount, queue.deadLetterMessageCount });
            Assert.Equal(1024, queue.MaxSizeInMegaBytes);
            Assert.Equal("Prod", queue.subscriptionName);
        }
    }
}
