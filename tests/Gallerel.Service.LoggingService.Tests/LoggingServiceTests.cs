using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SqlServer;
using Xunit;

namespace Gallerel.Service.LoggingService.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port of the host's App.config (9701) and the Logging
    /// Service host with mono-service, once for the class.
    /// </summary>
    public sealed class LoggingServiceHostFixture : IDisposable
    {
        public const string ConnectionString = "Server=127.0.0.1,9701;Database=Gallerel;User Id=sa;Password=stand-in;Enlist=false";
        public const string Uri = "http://127.0.0.1:9702/LoggingService/";

        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "logging-" + Guid.NewGuid() + ".data");
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), "logging-" + Guid.NewGuid() + ".lock");
        private readonly Process _host;

        public LoggingServiceHostFixture()
        {
            _sql.Start(9701, _dataFile);
            var hostFolder = Path.GetFullPath(Path.Combine(SqlServerStandIn.Folder, "..", "..", "..", "..", "003_CYNOVIK", "bin", "Debug"));
            // The lock file has a unique name per run, so a leftover one from an earlier run does
            // not block the start.
            var start = new ProcessStartInfo("mono-service", "--debug -l:" + _lockFile + " Gallerel.Service.LoggingServiceHost.exe") { WorkingDirectory = hostFolder, UseShellExecute = false };
            // MONO_IOMAP=all makes Mono map Windows-style path case and separators for the host.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // mono-service keeps running in the foreground as the service's process.
            _host = Process.Start(start);

            // Waits at most 120 × 500 ms, 60 seconds, for the key to appear.
            for (int i = 0; i < 120 && ApiKey == null; i++) Thread.Sleep(500);
            // Then polls IsAlive at most 60 times, 30 seconds. A WebException only means the host
            // is not answering yet. The constructor returns even if neither wait succeeds.
            for (int i = 0; i < 60; i++)
            {
                try { if (Get("IsAlive") == "true") break; } catch (WebException) { }
                Thread.Sleep(500);
            }
        }

        /// <summary>The X-ApiKey the service saved in the ProductArtifactsPath parameter at its start.</summary>
        public string ApiKey
        {
            get
            {
                // The parameter holds a JSON array. The key is taken from the entry whose Name is
                // LoggingService.
                var artifacts = Scalar("SELECT Value FROM cnfg.SystemParameters WHERE [Key] = 'ProductArtifactsPath'") as string;
                var logging = Newtonsoft.Json.Linq.JArray.Parse(artifacts).FirstOrDefault(a => (string)a["Name"] == "LoggingService");
                var key = (string)logging?["XApiKey"];
                // An empty key counts as not saved yet. Returning null keeps the constructor's
                // wait loop going.
                return string.IsNullOrEmpty(key) ? null : key;
            }
        }

        public object Scalar(string sql, string database = "Gallerel")
        {
            // Another database is reached by swapping the Database= pair in the fixed connection
            // string.
            using (var connection = new SqlConnection(ConnectionString.Replace("Database=Gallerel;", "Database=" + database + ";")))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public string Get(string action)
        {
            using (var client = new WebClient())
            {
                // Each call reads the key from the database again through ApiKey.
                client.Headers["X-ApiKey"] = ApiKey;
                return client.DownloadString(Uri + action);
            }
        }

        public string Post(string action, string json)
        {
            using (var client = new WebClient())
            {
                client.Headers["X-ApiKey"] = ApiKey;
                client.Headers["Content-Type"] = "application/json";
                return client.UploadString(Uri + action, json);
            }
        }

        public void Dispose()
        {
            _host.Kill();
            _host.WaitForExit();
            File.Delete(_lockFile);

            _sql.Stop();
            File.Delete(_dataFile);
        }
    }

    /// <summary>
    /// All tests share one host and database. State a test changes, such as maintenance mode, is
    /// seen by the others unless restored.
    /// </summary>
    public class LoggingServiceTests : IClassFixture<LoggingServiceHostFixture>
    {
        private readonly LoggingServiceHostFixture _service;

        public LoggingServiceTests(LoggingServiceHostFixture service)
        {
            _service = service;
        }

        [Fact]
        public void TheFirstStartDeploysTheLogDatabaseAndRegistersIt()
        {
            Assert.Equal("GallerelLog", _service.Scalar("SELECT [Database] FROM cnfg.LogDatabases WHERE IsDeleted = 0"));
            Assert.Equal(1, Convert.ToInt32(_service.Scalar("SELECT COUNT(1) FROM sys.databases WHERE name = 'GallerelLog'")));
        }

        [Fact]
        public void TheActiveBizTalkLogAgentsTrackedEventsAndDataAreCopiedOnceIntoTheLogDatabases()
        {
            // Seed/BizTalkDTADb/LoggingService.json: one message, received and sent (two events), with one part.
            // The log tables exist once the copy has written its first row.
            int Count(string table, string database = "GallerelLog")
            {
                // Rows are counted by the one MessageGuid of the seeded message.
                try { return Convert.ToInt32(_service.Scalar("SELECT COUNT(1) FROM " + table + " WHERE MessageGuid = '8f2b6c1e-0000-4000-8000-000000000001'", database)); }
                catch (SqlException) { return 0; }
            }
            // Waits at most 60 seconds for the first copy: one data row and two events.
            for (int i = 0; i < 60 && (Count("Log.MessageData") < 1 || Count("Log.Events") < 2); i++) Thread.Sleep(1000);
            // A split, as the create-database item makes it: a new log database, registered as the active one.
            _service.Scalar("CREATE DATABASE [GallerelLog_1]");
            _service.Scalar("INSERT INTO cnfg.LogDatabases (Server, IsRemoteServer, IsReadOnly, [Database], Description, StartDate, IsDeleted) VALUES ('localhost', 0, 0, 'GallerelLog_1', '', GETDATE(), 0)");
            // The copy runs every 10 seconds (Seed/Gallerel/BizTalkLogAgent.json): the next run finds nothing new, nor does the one after it.
            Thread.Sleep(25000);
            Assert.Equal(1, Count("Log.MessageData"));
            Assert.Equal(2, Count("Log.Events"));
            // After the split, the counts in GallerelLog stay at 1 and 2 and GallerelLog_1 stays
            // empty. Copied rows are thus neither copied again nor copied into the new active
            // database.
            Assert.Equal(0, Count("Log.MessageData", "GallerelLog_1") + Count("Log.Events", "GallerelLog_1"));
        }

        [Fact]
        public void ReindexEventsSetsTheChosenEventToBeProcessedAgain()
        {
            object eventId = null;
            // Waits at most 60 seconds for the seeded ReceiveOrders event to be copied. A
            // SqlException means the table does not exist yet.
            for (int i = 0; i < 60 && eventId == null; i++)
            {
                try { eventId = _service.Scalar("SELECT EventId FROM Log.Events WHERE EndPointName = 'ReceiveOrders'", "GallerelLog"); }
                catch (SqlException) { }
                if (eventId == null) Thread.Sleep(1000);
            }
            var answer = _service.Post("ReindexEvents", "[{\"EventId\":\"" + eventId + "\",\"LogDatabaseId\":1}]");
            // One event was asked for, so the answer must report exactly one item.
            Assert.Contains("\"TotalNumberOfItemsAvailable\":1", answer);
        }

        [Fact]
        public void TheExpressionTestReadsTheValueOfAContextKey()
        {
            // The expression names the context key OrderId, so the answer must list its single
            // value 4711.
            var answer = _service.Post("SearchFieldExpressionTest", "{\"SearchFieldExpressionTypeId\":1,\"Expression\":\"OrderId\",\"Context\":{\"OrderId\":\"4711\"}}");
            Assert.Contains("\"Values\":[\"4711\"],\"NumberOfValues\":1", answer);
        }

        [Fact]
        public void MaintenanceModeIsSetAndShownInTheInformation()
        {
            _service.Post("MaintenanceMode", "true");
            Assert.Contains("\"InMaintenanceMode\":\"true\"", _service.Get("Information"));
            // Turning the mode off again checks that answer and restores the shared host for the
            // other tests.
            Assert.Contains("\"Data\":true", _service.Post("MaintenanceMode", "false"));
        }

        [Fact]
        public void AnUnknownApiKeyIsRefused()
        {
            using (var client = new WebClient())
            {
                client.Headers["X-ApiKey"] = Guid.NewGuid().ToString();
                // A random key is not one the service knows. The thrown WebException carries the
                // 401 response.
                var refused = Assert.Throws<WebException>(() => client.DownloadString(LoggingServiceHostFixture.Uri + "Actions"));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
            }
        }
    }
}
