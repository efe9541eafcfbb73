/*
 * SqlAgentFixture starts a SqlServerStandIn on port 9350 with a fresh temporary data file, then
 * starts the SQL agent host on the shipped settings with their server address moved from port 9340
 * to 9350. This happens once for the whole class through IClassFixture, so every test shares one
 * host and one server. After each test, Dispose writes the original settings back, because tests
 * rewrite the file or post saves into it. Rows are addressed by resource, category and application
 * names, which Body, Rows and Query build. Results are checked in "source" statuses, in view and
 * edit responses, in the settings file, or in msdb through Server.Read.
 */
using System;
using System.IO;
using System.Linq;
using CYNOVIK.MonitorAgent.SQLHost;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlServer;
using Xunit;

namespace CYNOVIK.MonitorAgent.SQL.Tests
{
    /// <summary>
    /// The SQL Server stand-in with its seed (the monitored server) and the agent, started once for
    /// the class as its host starts it, on the settings shipped with it.
    /// </summary>
    public class SqlAgentFixture : IDisposable
    {
        public const string SettingsFile = "sql.tests.settings.json";

        public static readonly string Settings = File.ReadAllText("SQL.Settings.json").Replace("127.0.0.1,9340", "127.0.0.1,9350");

        private class Host : SQLHost.SQLHost
        {
            public string Key => _apiConnection.XApiKey.ToString();

            public void Stop() => OnStop();
        }

        /// <summary>
        /// A new name per fixture keeps this server's data apart from other runs; Dispose deletes
        /// the file.
        /// </summary>
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "sqlagent-" + Guid.NewGuid() + ".data");
        private readonly Host _host;

        public SqlAgentFixture()
        {
            // The settings are written and the server started before Init, so the host comes up on
            // these settings with its database already listening.
            File.WriteAllText(SettingsFile, Settings);
            Server = new SqlServerStandIn();
            Server.Start(9350, _dataFile);
            _host = new Host();
            _host.Init();
            Client = new AgentClient("http://127.0.0.1:9351/Api/v1", _host.Key);
        }

        public SqlServerStandIn Server { get; }

        public AgentClient Client { get; }

        public void Dispose()
        {
            // The host stops first, and the data file is deleted only after the server has
            // stopped.
            _host.Stop();
            Server.Stop();
            File.Delete(_dataFile);
        }
    }

    public class SqlAgentTests : IClassFixture<SqlAgentFixture>, IDisposable
    {
        private readonly SqlAgentFixture _fixture;
        private readonly AgentClient _client;

        public SqlAgentTests(SqlAgentFixture fixture)
        {
            _fixture = fixture;
            _client = fixture.Client;
        }

        public void Dispose()
        {
            // Restores the shipped settings so that a file rewritten or saved by one test cannot
            // change the next test's results.
            File.WriteAllText(SqlAgentFixture.SettingsFile, SqlAgentFixture.Settings);
        }

        /// <summary>
        /// Builds the body that endpoints use to find a row: its name, its category and the fixed
        /// application "SQL01". Extra properties are merged in, and a key present in both takes the
        /// extra value. For example, Body("Nightly ETL", "SQL Jobs") gives {"resourceName":"Nightly
        /// ETL","categoryName":"SQL Jobs","applicationName":"SQL01"}.
        /// </summary>
        private static string Body(string resource, string category, object more = null)
        {
            var body = JObject.FromObject(new { resourceName = resource, categoryName = category, applicationName = "SQL01" });
            if (more != null)
                body.Merge(JObject.FromObject(more));
            return body.ToString();
        }

        private JToken Data(string path) => _client.Get(path)["Collection"]["Items"][0]["Data"];

        /// <summary>
        /// The names the console calls each source row of the category with: the row's, its category's and its application's.
        /// </summary>
        private JObject[] Rows(int categoryId)
        {
            var source = _client.Get("source");
            // One "source" call supplies both the rows and the lookups. Single throws when a
            // category or application id is missing or repeated, so an inconsistent response fails
            // the test at once.
            return source["Resources"].Where(r => (int)r["CategoryId"] == categoryId).Select(r => new JObject
            {
                ["resourceName"] = r["Name"],
                ["categoryName"] = source["Categories"].Single(c => (int)c["CategoryId"] == categoryId)["Name"],
                ["applicationName"] = source["Applications"].Single(a => (int)a["ApplicationId"] == (int)r["ApplicationId"])["Name"]
            }).ToArray();
        }

        /// <summary>
        /// Only values are escaped, so "HR - log" gives resourceName=HR%20-%20log. Properties are
        /// joined with &amp; in the row's own order.
        /// </summary>
        private static string Query(JObject row) => string.Join("&", row.Properties().Select(p => p.Name + "=" + Uri.EscapeDataString((string)p.Value)));

        private static string Body(JObject row, object more)
        {
            // Cloning leaves the row passed in holding only its three names, so the same row can
            // still be used in a query after a body is built from it.
            var body = (JObject)row.DeepClone();
            body.Merge(JObject.FromObject(more));
            return body.ToString();
        }

        /// <summary>
        /// Reads the enabled flag straight from msdb's dbo.sysjobs on the server, bypassing the
        /// agent. Single throws if no job, or more than one, has that name.
        /// </summary>
        private bool JobEnabled(string name) =>
            _fixture.Server.Read(c => Convert.ToBoolean(c.Get("msdb").Table("dbo.sysjobs").Rows.Single(j => (string)j.Get("name") == name).Get("enabled")));

        [Fact]
        public void SourceRatesStatementsJobsBackupsAndSizes()
        {
            // Keys join CategoryId and Name because one name can appear in several categories,
            // such as "1 Sales" and "3 Sales". Names alone would make ToDictionary throw on the
            // duplicate.
            var status = _client.Get("source")["Resources"].ToDictionary(r => (int)r["CategoryId"] + " " + (string)r["Name"], r => (int)r["StatusCode"]);

            Assert.Equal(0, status["4 Shipped orders"]);
            Assert.Equal(1, status["4 Waiting orders"]);
            Assert.Equal(5, status["4 Failed orders"]);
            Assert.Equal(0, status["2 Nightly ETL"]);
            Assert.Equal(5, status["2 Index maintenance"]);
            Assert.Equal(5, status["6 Archive orders"]);
            Assert.Equal(0, status["1 Sales"]);
            Assert.Equal(1, status["1 Archive"]);
            Assert.Equal(5, status["1 master"]);
            Assert.Equal(0, status["3 Sales"]);
            Assert.Equal(1, status["3 HR"]);
            Assert.Equal(5, status["3 Archive"]);
            Assert.Equal(0, status["8 SQL01"]);
            Assert.Equal(0, status["11 LoadSales.dtsx"]);
            Assert.Equal(2, status["11 LoadStock.dtsx"]);
            Assert.Equal(1, status["9 Invoices"]);
        }

        [Fact]
        public void JobLaterThanBothGlobalSpansIsCritical()
        {
            var settings = JObject.Parse(SqlAgentFixture.Settings);
            // With warning and error spans of 10 and 20 minutes, Nightly ETL, which rates 0 under
            // the shipped spans, is expected to rate 5, since its last run is older than both.
            settings["Connections"][0]["Job"]["WarningTimeSpan"] = "0.00:10:00";
            settings["Connections"][0]["Job"]["ErrorTimeSpan"] = "0.00:20:00";
            File.WriteAllText(SqlAgentFixture.SettingsFile, settings.ToString());

            Assert.Equal(5, (int)_client.Get("source")["Resources"].Single(r => (string)r["Name"] == "Nightly ETL")["StatusCode"]);
        }

        [Fact]
        public void LateSpecificJobWithOnlyAWarningSpanIsWarned()
        {
            var settings = JObject.Parse(SqlAgentFixture.Settings);
            // SpecificJobs[0] is Archive orders, which rates 5 under the shipped spans. With its
            // error span empty, only the warning span can apply, and the expected status drops to
            // 1.
            settings["Connections"][0]["Job"]["SpecificJobs"][0]["ErrorTimeSpan"] = "";
            File.WriteAllText(SqlAgentFixture.SettingsFile, settings.ToString());

            Assert.Equal(1, (int)_client.Get("source")["Resources"].Single(r => (string)r["Name"] == "Archive orders")["StatusCode"]);
        }

        [Fact]
        public void JobHistoryIsPagedNewestFirst()
        {
            // The total counts every history row of the job across pages, and page 1 starts with
            // the newest row, the job outcome.
            var history = Data("ViewSqlJobHistory?resourceName=Nightly%20ETL&categoryName=SQL%20Jobs&applicationName=SQL01&page=1");

            Assert.Equal(6, (int)history["PaginationViewModel"]["TotalNumberOfItemsAvailable"]);
            Assert.Equal("(Job outcome)", (string)history["Items"][0]["StepName"]);
            Assert.Equal("Succeeded", (string)history["Items"][0]["Status"]);
        }

        [Fact]
        public void StartedJobRunsAndWritesItsHistory()
        {
            // Weekly report is started under "SQL Jobs - Specific", while its history below is
            // read under "SQL Jobs". After the run, the history holds 4 rows, with the outcome row
            // first.
            var started = _client.Post("StartSqlJob", Body("Weekly report", "SQL Jobs - Specific"))["Collection"];

            Assert.Equal("SQL Job started", (string)started["Items"][0]["Data"]["Title"]);
            var history = Data("ViewSqlJobHistory?resourceName=Weekly%20report&categoryName=SQL%20Jobs&applicationName=SQL01&page=1");
            Assert.Equal(4, (int)history["PaginationViewModel"]["TotalNumberOfItemsAvailable"]);
            Assert.StartsWith("The job succeeded. The Job was invoked by User", (string)history["Items"][0]["Message"]);
        }

        [Fact]
        public void JobIsDisabledAndEnabled()
        {
            _client.Post("DisableSqlJob", Body("Nightly ETL", "SQL Jobs"));
            // The flag is read between the two posts, so the job is enabled again before any
            // assert can fail and leave it disabled on the shared server.
            var disabled = JobEnabled("Nightly ETL");
            _client.Post("EnableSqlJob", Body("Nightly ETL", "SQL Jobs"));

            Assert.False(disabled);
            Assert.True(JobEnabled("Nightly ETL"));
        }

        [Fact]
        public void SpecificJobOfAnotherApplicationIsEdited()
        {
            var settings = JObject.Parse(SqlAgentFixture.Settings);
            ((JArray)settings["Applications"]).Add(JObject.FromObject(new { ApplicationId = 2, Name = "Reports" }));
            settings["Connections"][0]["Job"]["SpecificJobs"][1]["ApplicationId"] = 2;
            File.WriteAllText(SqlAgentFixture.SettingsFile, settings.ToString());

            var job = Data("EditSqlJob?resourceName=Weekly%20report&categoryName=SQL%20Jobs%20-%20Specific&applicationName=Reports")["Job"];

            Assert.Equal("Mails the weekly report", (string)job["SQLDescription"]);
        }

        [Fact]
        public void LogRowSizeCheckIsEdited()
        {
            var form = Data("EditSizeCheck?resourceName=HR%20-%20log&categoryName=SQL%20Size%20Checks&applicationName=SQL01");

            Assert.Equal(600, (int)form["LogSize"]["Size"]);
        }

        [Fact]
        public void LogRowSizeCheckIsSavedIntoTheDatabasesCheck()
        {
            // The same row name is posted from category 3 and then from category 7. Both saves are
            // expected to land in one specific size check for database HR, which keeps the second
            // post's log error size, 500.
            _client.Post("SaveSizeCheck", Body(Rows(3).Single(r => (string)r["resourceName"] == "HR - log"), new { errorSizeMB = 9000, warningSizeMB = 8000, transactionLogWarningSizeMB = 300, transactionLogErrorSizeMB = 400, description = "HR", applicationId = 1 }));
            _client.Post("SaveSizeCheck", Body(Rows(7).Single(r => (string)r["resourceName"] == "HR - log"), new { errorSizeMB = 9000, warningSizeMB = 8000, transactionLogWarningSizeMB = 300, transactionLogErrorSizeMB = 500, description = "HR", applicationId = 1 }));

            var check = JObject.Parse(File.ReadAllText(SqlAgentFixture.SettingsFile))["Connections"][0]["SizeCheck"]["SpecificSizeChecks"].Single();
            Assert.Equal("HR", (string)check["DatabaseName"]);
            Assert.Equal(500, (int)check["TransactionLogErrorSizeMB"]);
        }

        [Fact]
        public void SizeChecksOfAConnectionThatCannotOpenAreReported()
        {
            var settings = JObject.Parse(SqlAgentFixture.Settings);
            // Nothing in the fixture listens on port 9359, and Connect Timeout=3 keeps the failed
            // open short. The connection's size checks are then expected as a single "SQL Size
            // checks" row in category 3 with status 1.
            settings["Connections"][0]["ConnectionString"] = "Server=127.0.0.1,9359;Database=Sales;User Id=monitor;Password=stand-in;Enlist=false;Connect Timeout=3";
            File.WriteAllText(SqlAgentFixture.SettingsFile, settings.ToString());

            var size = _client.Get("source")["Resources"].Single(r => (string)r["Name"] == "SQL Size checks");
            Assert.Equal(3, (int)size["CategoryId"]);
            Assert.Equal(1, (int)size["StatusCode"]);
        }

        [Fact]
        public void AzureSizeCheckNamedApartFromItsDatabaseIsEditedAndSaved()
        {
            var settings = JObject.Parse(SqlAgentFixture.Settings);
            // Renaming the entry makes the row name "Invoices MB" differ from its database
            // "Invoices", so edit and save must resolve the database from the row entry rather
            // than from the name.
            settings["AzureSqlDatabases"][0]["Name"] = "Invoices MB";
            File.WriteAllText(SqlAgentFixture.SettingsFile, settings.ToString());
            var row = Rows(9).Single();

            var form = Data("EditSizeCheckAzure?" + Query(row));
            _client.Post("SaveSizeCheckAzure", Body(row, new { errorSize = 95, warningSize = 80, sizeEvaluationType = 0, description = "Used", applicationId = 1 }));

            Assert.Equal("Invoices", (string)form["DatabaseConnection"]["Database"]);
            Assert.Equal(80, (int)JObject.Parse(File.ReadAllText(SqlAgentFixture.SettingsFile))["AzureSqlDatabases"][0]["SizeCheck"]["WarningSize"]);
        }

        [Fact]
        public void EachSsisRowListsItsExecutions()
        {
            // Each SSIS row is queried with its own names. The executions listed for a row must
            // all be that row's package, in the order "source" lists the rows.
            var executions = Rows(11).Select(r => Data("ViewSSISExecutions?page=1&" + Query(r))["SSISExecutions"]).ToArray();

            Assert.Equal(new[] { "LoadSales.dtsx", "LoadSales.dtsx" }, executions[0].Select(e => (string)e["PackageName"]));
            Assert.Equal(new[] { "LoadStock.dtsx", "LoadStock.dtsx" }, executions[1].Select(e => (string)e["PackageName"]));
        }

        [Fact]
        public void ErrorLogIsReadNewestFirst()
        {
            var log = Data("ViewSqlServerLog?resourceName=SQL01&categoryName=SQL%20Instance&applicationName=SQL01&page=1");

            Assert.Equal(5, log["responseItems"].Count());
            Assert.Equal("Login succeeded for user 'monitor'.", (string)log["responseItems"][0]["Text"]);
        }

        [Fact]
        public void EditedStatementAndJobThresholdsAreSaved()
        {
            // SaveStatement takes the command with the other fields, so the command read from the
            // edit form is posted back unchanged while the name, description and command type
            // change.
            var statement = Data("EditStatement?resourceName=Waiting%20orders&categoryName=SQL%20Statements&applicationName=SQL01")["Statement"];
            _client.Post("SaveStatement", Body("Waiting orders", "SQL Statements", new { newDisplayName = "Orders waiting", newApplicationId = 1, commandType = 4, description = "Waiting to ship", executeCommand = (string)statement["ExecuteCommand"] }));
            _client.Post("SaveSqlJob", Body("Archive orders", "SQL Jobs - Specific", new { applicationId = 1, description = "Nightly", warningTimeSpan = "4.00:00:00", errorTimeSpan = "5.00:00:00", durationWarning = -1, durationError = -1, expectedState = true }));

            var connection = JObject.Parse(File.ReadAllText(SqlAgentFixture.SettingsFile))["Connections"][0];
            Assert.Equal("Orders waiting", (string)connection["SqlStatements"][1]["DisplayName"]);
            Assert.Equal("dbo.usp_OrdersWaiting", (string)connection["SqlStatements"][1]["ExecuteCommand"]);
            Assert.Equal("4.00:00:00", (string)connection["Job"]["SpecificJobs"][0]["WarningTimeSpan"]);
        }

        [Fact]
        public void NewSpecificBackupKeepsThePostedTimeSpans()
        {
            // Single expects the save to have created exactly one specific backup, carrying the
            // posted spans.
            _client.Post("SaveSqlBackup", Body("Sales", "SQL Backups", new { applicationId = 1, description = "Sales", warningTimeSpan = "2.00:00:00", errorTimeSpan = "4.00:00:00" }));

            var backup = JObject.Parse(File.ReadAllText(SqlAgentFixture.SettingsFile))["Connections"][0]["Backup"]["SpecificBackups"].Single();
            Assert.Equal("2.00:00:00", (string)backup["WarningTimeSpan"]);
            Assert.Equal("4.00:00:00", (string)backup["ErrorTimeSpan"]);
        }

        [Fact]
        public void ConfigurationRefusesABadTimeSpanAndImportsAnExport()
        {
            var exported = (string)_client.Get("exportconfiguration")["Collection"]["Items"][0]["Data"];
            var bad = JObject.Parse(exported);
            bad["Connections"][0]["Job"]["WarningTimeSpan"] = "one day";

            // SerializeObject on a string wraps the JSON text in a JSON string literal, the shape
            // SaveConfiguration is sent. "one day" is not a time span, so the save is refused with
            // 400 and a message naming the server.
            var refused = _client.Post("SaveConfiguration", JsonConvert.SerializeObject(bad.ToString()))["Collection"]["Error"];
            // Only the connection description differs from the export, and it is read back from
            // the settings file to show the import was written.
            _client.Post("ImportConfiguration", JsonConvert.SerializeObject(exported.Replace("Orders, archive and HR databases", "Imported")));

            Assert.Equal("400", (string)refused["Code"]);
            Assert.Equal("Invalid Warning Time Span in Jobs on server SQL01", (string)refused["Message"]);
            Assert.Equal("Imported", (string)JObject.Parse(File.ReadAllText(SqlAgentFixture.SettingsFile))["Connections"][0]["Description"]);
        }
    }
}
