/*
 * Runs the Dynamics CRM monitor agent end to end through one shared class fixture, which provides
 * the install output, a way to run the installer again, Get and Post calls to agent operations,
 * and the settings folder. Most tests call source first and discard the answer, so an evaluation
 * has run before the history, user and login views are requested. Status reads one resource's code
 * out of a source answer, and Csv turns a download answer back into text. Every test in the class
 * uses the same fixture instance, so settings saved by one test stay in place for the tests after
 * it, and the tests that change settings save them again before they end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Tests
{
    public class DynamicsCRMAgentTests : IClassFixture<DynamicsCRMAgentFixture>
    {
        /// <summary>
        /// Appended after any other parameters, so it carries no separator of its own; callers add
        /// the '?' or '&amp;'.
        /// </summary>
        private const string Application = "applicationName=Contoso";
        private readonly DynamicsCRMAgentFixture _agent;

        public DynamicsCRMAgentTests(DynamicsCRMAgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// Takes the first entry in Resources whose Name matches and returns its StatusCode; First
        /// throws when no resource has that name, so a missing resource fails the test instead of
        /// reading as a default.
        /// </summary>
        private static int Status(JObject source, string name) =>
            (int)source["Resources"].First(r => (string)r["Name"] == name)["StatusCode"];

        /// <summary>
        /// Single throws unless the answer holds exactly one item; that item's Content is Base64
        /// text of a gzip stream, and the whole inflated text is returned.
        /// </summary>
        private static string Csv(JObject answer)
        {
            var transfer = DynamicsCRMAgentFixture.Items(answer).Single();
            var bytes = Convert.FromBase64String((string)transfer["Content"]);
            // Disposing the reader also closes the GZipStream and the MemoryStream it wraps.
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void Installer_deploys_by_hand_then_reports_up_to_date()
        {
            Assert.Contains("Successfully published database.", _agent.InstallOutput);

            // A second run with /autoupdate=true must find nothing left to publish.
            Assert.Contains("The database is already in the latest version", _agent.RunInstaller("/autoupdate=true", ""));
        }

        [Fact]
        public void Source_evaluates_instance_licences_users_workflows_and_steps()
        {
            // One evaluation grades the instance, the licence, user access, each workflow and each
            // processing step as separate named resources, with 0, 1 and 2 running from OK to
            // warning to error.
            var source = _agent.Get("source");

            Assert.Equal(0, Status(source, "Contoso"));
            Assert.Equal(1, Status(source, "License"));
            Assert.Equal(2, Status(source, "User access"));
            Assert.Equal(0, Status(source, "Send welcome mail"));
            Assert.Equal(2, Status(source, "Sync orders"));
            Assert.Equal(0, Status(source, "AccountPlugin: Create of account"));
        }

        [Fact]
        public void Workflow_history_lists_the_failed_run_and_downloads_as_csv()
        {
            _agent.Get("source");
            // Spaces are %20-escaped, and the names must match the ones the source answer reports.
            var query = "?resourceName=Sync%20orders&categoryName=Workflow&" + Application;

            var rows = DynamicsCRMAgentFixture.Items(_agent.Get("WorkflowHistory" + query));
            Assert.Equal("Failed", (string)rows.Single()["Status"]);
            Assert.Contains("The ERP endpoint refused the order", (string)rows.Single()["LogText"]);

            // No delimiter parameter is given, and the fields appear joined by ';', while the
            // processing step download below asks for ',' explicitly.
            Assert.Contains(";Failed;account;", Csv(_agent.Get("WorkflowHistoryDownload" + query)));
        }

        [Fact]
        public void Processing_step_history_lists_its_runs_and_downloads_as_csv()
        {
            _agent.Get("source");
            var query = "?resourceName=AccountPlugin:%20Create%20of%20account&categoryName=Processing%20step&" + Application;

            var rows = DynamicsCRMAgentFixture.Items(_agent.Get("ProcessingStepHistory" + query));
            Assert.Equal("Succeeded", (string)rows.Single()["Status"]);

            Assert.Contains("Account 3", Csv(_agent.Get("ProcessingStepHistoryDownload" + query + "&delimiter=,")));
        }

        [Fact]
        public void Processing_step_named_like_a_workflow_lists_its_runs_under_its_suffixed_name()
        {
            // A processing step whose name clashes with the workflow 'Sync orders' apart from case
            // is listed in lowercase with a ' [1]' suffix, and its query escapes the brackets as
            // %5B and %5D.
            Assert.Equal(0, Status(_agent.Get("source"), "sync orders [1]"));
            var query = "?resourceName=sync%20orders%20%5B1%5D&categoryName=Processing%20step&" + Application;

            var rows = DynamicsCRMAgentFixture.Items(_agent.Get("ProcessingStepHistory" + query));
            Assert.Equal("Account 4", (string)rows.Single()["RegardingObjectName"]);
        }

        [Fact]
        public void Inactive_users_are_graded_by_their_last_logon_and_download_as_csv()
        {
            _agent.Get("source");

            // Only items that have a Username are kept, so Single looks only at user rows.
            var users = DynamicsCRMAgentFixture.Items(_agent.Get("InactiveUsers?page=1&" + Application)).Where(u => u["Username"] != null).ToList();
            Assert.Equal(2, (int)users.Single(u => (string)u["Username"] == "olof@contoso.test")["StatusCode"]);
            Assert.Equal(1, (int)users.Single(u => (string)u["Username"] == "anna@contoso.test")["StatusCode"]);
            Assert.Equal(0, (int)users.Single(u => (string)u["Username"] == "monitor@contoso.test")["StatusCode"]);

            Assert.Contains("anna@contoso.test", Csv(_agent.Get("InactiveUsersDownload?" + Application)));
        }

        [Fact]
        public void User_logins_count_the_last_week_by_day_and_hour()
        {
            _agent.Get("source");

            var items = DynamicsCRMAgentFixture.Items(_agent.Get("UserLogins?" + Application));
            Assert.Equal("Monitor Account", (string)items.First()["FullName"]);
            // The last item's data array holds one user's counts by day and hour, and its sum is
            // that user's logins for the week.
            Assert.Equal(1, ((JArray)items.Last()["data"]).Sum(v => (int)v));
        }

        [Fact]
        public void Configuration_refuses_a_missing_connection_string_and_saves_exports_and_imports()
        {
            var refused = _agent.Post("SaveConfiguration", DynamicsCRMAgentFixture.Settings("Test", "").ToString());
            Assert.Equal("Connection String is required", (string)DynamicsCRMAgentFixture.Items(refused).Single()["Message"]);

            // The export item holds the settings as a JSON string, hence the second parse.
            var current = JObject.Parse((string)DynamicsCRMAgentFixture.Items(_agent.Get("exportconfiguration")).Single());
            current["Environment"] = "QA";
            _agent.Post("SaveConfiguration", current.ToString());
            // The save is checked by reading DynamicsCRMSettings.json directly from the fixture
            // folder.
            Assert.Equal("QA", (string)JObject.Parse(File.ReadAllText(Path.Combine(_agent.Folder, "DynamicsCRMSettings.json")))["Environment"]);

            // Importing puts the environment back to Test, so the shared fixture continues with
            // its earlier value.
            current["Environment"] = "Test";
            _agent.Post("ImportConfiguration", current.ToString());
            var exported = JObject.Parse((string)DynamicsCRMAgentFixture.Items(_agent.Get("exportconfiguration")).Single());
            Assert.Equal("Test", (string)exported["Environment"]);
            Assert.NotNull(DynamicsCRMAgentFixture.Items(_agent.Get("Configuration")).Single()["Schema"]);
        }

        [Fact]
        public void Actions_list_the_views_and_downloads_of_each_category()
        {
            // Assert.Equal on arrays checks order as well as content, so the operation must list
            // the actions in exactly this sequence.
            string[] names(string category) => DynamicsCRMAgentFixture.Items(_agent.Get("Actions?filter=" + Uri.EscapeDataString(category))).Select(a => (string)a["Name"]).ToArray();

            // Business Rule is served by the same workflow history views.
            Assert.Equal(new[] { "WorkflowHistory", "WorkflowHistoryDownload" }, names("Business Rule"));
            Assert.Equal(new[] { "ProcessingStepHistory", "ProcessingStepHistoryDownload" }, names("Processing step"));
            Assert.Equal(new[] { "InactiveUsers", "InactiveUsersDownload", "UserLogins" }, names("Audit"));
        }

        [Fact]
        public void Saved_inactive_user_limits_grade_the_next_source()
        {
            var current = JObject.Parse((string)DynamicsCRMAgentFixture.Items(_agent.Get("exportconfiguration")).Single());
            var crm = current["DynamicCRMOnlines"][0];

            // With a 14-day warning span and one user excluded through Evaluate false, User access
            // grades OK; the 7-day span with no exclusions brings it back to error.
            crm["InactiveUserOptions"]["WarningTimeSpan"] = "14.00:00:00";
            crm["InactiveUserSpecifics"] = new JArray(new JObject { ["Username"] = "olof@contoso.test", ["Evaluate"] = false });
            _agent.Post("SaveConfiguration", current.ToString());
            Assert.Equal(0, Status(_agent.Get("source"), "User access"));

            crm["InactiveUserOptions"]["WarningTimeSpan"] = "7.00:00:00";
            crm["InactiveUserSpecifics"] = new JArray();
            _agent.Post("SaveConfiguration", current.ToString());
            Assert.Equal(2, Status(_agent.Get("source"), "User access"));
        }

        [Fact]
        public void Installer_run_returns_when_it_fills_standard_error()
        {
            // The script writes about 300 KB to standard error before its line on standard output,
            // so ExecuteExe must drain standard error while the child runs, or the child blocks
            // once the pipe buffer fills.
            var script = Path.Combine(Path.GetTempPath(), "crm-installer-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(script, "#!/bin/sh\nyes warning | head -c 300000 >&2\necho up to date\n");
            // The script is made executable with chmod, which requires a Unix-like host with sh.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();

            // Running on the thread pool lets a hang show up as a failed 60-second wait instead of
            // stalling the test run.
            var run = System.Threading.Tasks.Task.Run(() => Core.ExecuteExe(script));

            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "ExecuteExe hangs");
            Assert.Contains("up to date", run.Result);
        }

        [Fact]
        public void Is_alive_and_informs()
        {
            // IsAlive answers with the string "true", not a JSON boolean.
            Assert.Equal("true", (string)_agent.Get("IsAlive")["Value"]);
            Assert.NotNull(_agent.Get("Information")["Collection"]);
        }
    }
}
