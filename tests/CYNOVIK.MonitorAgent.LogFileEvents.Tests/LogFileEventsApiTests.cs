/*
 * Tests the log-file-events agent through its web API, on log files written into a new temp folder
 * with lines stamped minutes before now. Each event rule selects files by a name pattern, opens an
 * event on a "Start order" line and closes it on an "End order" line. It reads the time and the
 * order number from each line. Content rules check the files for a phrase that must appear or must
 * not. One API serves the whole class, and each test instance rewrites the settings first, so
 * saves, clears and imports never carry over.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.LogFileEvents.Contracts;
using CYNOVIK.MonitorAgent.LogFileEvents.Helpers;
using CYNOVIK.Tests.Shared;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using Xunit;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Tests
{
    /// <summary>
    /// The log files, the settings and the agent's API that every test shares: one API is served
    /// as its host serves it, for the whole class.
    /// </summary>
    public class LogFileEventsAgent : IDisposable
    {
        public const string SettingsFile = "logfileevents.tests.settings.json";
        /// <summary>
        /// A Guid in the name gives each fixture its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cynovik-logfileevents-" + Guid.NewGuid().ToString("N"));
        public readonly AgentApi Api;

        public LogFileEventsAgent()
        {
            Directory.CreateDirectory(Folder);
            // One clock reading for all lines keeps their ages exact relative to each other.
            var now = DateTime.Now;
            // Against warning at 10 minutes and error at 30: ok.log ends within a minute, and
            // late.log's order 2 has been open 15 minutes, past the warning only. failed.log's end
            // line carries FAILED. stuck.log has orders 4 and 5 open for 15 and 45 minutes, and
            // its lines are not in time order.
            Write("ok.log", Line(now.AddMinutes(-5), "Start order 1"), Line(now.AddMinutes(-4), "End order 1"));
            Write("late.log", Line(now.AddMinutes(-15), "Start order 2"));
            Write("failed.log", Line(now.AddMinutes(-5), "Start order 3"), Line(now.AddMinutes(-4), "End order 3 FAILED"));
            Write("stuck.log", Line(now.AddMinutes(-15), "Start order 4"), Line(now.AddMinutes(-45), "Start order 5"));
            WriteSettings();

            // Read here once: under Mono the web host's threads may not load the test's config.
            Assert.Equal(SettingsFile, System.Configuration.ConfigurationManager.AppSettings["SettingsFile"]);

            var url = AgentApi.FreeUrl("LogFileEvents");
            var connection = new ApiConnection(url, AgentApi.Key);
            // ServiceApi takes the connection and the settings by ref, so both are held in locals;
            // DefaultCacheTime is set to 0.
            IServiceSettings settings = new ServiceSettings { ServiceName = "Log File Events", Environment = "Test", DefaultCacheTime = 0 };
            Api = new AgentApi(url, typeof(ILogFileEventsContract), new ServiceApi("1.0", ref connection, "tester", ref settings));
        }

        public void WriteSettings()
        {
            // The four events differ only in name and file filter. "No failures" covers every file
            // ending in .log, so failed.log alone is enough to fail it.
            File.WriteAllText(SettingsFile, new JObject
            {
                ["Environment"] = "Test",
                ["Version"] = "1.1",
                ["CultureInfo"] = "en-US",
                ["Applications"] = new JArray(new JObject { ["ApplicationId"] = 1, ["Name"] = "Orders" }),
                ["LogFileEvents"] = new JArray(Event("Ended in time", "^ok"), Event("Still open", "^late"), Event("Failed", "^failed"), Event("Stuck", "^stuck")),
                ["LogFileContents"] = new JArray(Content("Orders started", "^ok", "Start order", true), Content("No failures", "\\.log$", "FAILED", false))
            }.ToString());
        }

        /// <summary>
        /// A rule with one expression; going by the ratings the tests expect, ShouldMatch true
        /// requires the phrase in the selected files and false forbids it.
        /// </summary>
        private JObject Content(string name, string file, string expression, bool shouldMatch)
        {
            return new JObject
            {
                ["ApplicationId"] = 1,
                ["Name"] = name,
                ["Folder"] = Folder,
                ["File"] = file,
                ["RegularExpressions"] = new JArray(new JObject { ["RegularExpressionMatch"] = expression, ["ShouldMatch"] = shouldMatch })
            };
        }

        /// <summary>
        /// All events share the folder, the 10 and 30 minute spans and the start and end matches;
        /// only the end match flags FAILED.
        /// </summary>
        private JObject Event(string name, string filter)
        {
            return new JObject
            {
                ["ApplicationId"] = 1,
                ["Name"] = name,
                ["Folder"] = Folder,
                ["WarningTimeSpan"] = "0.00:10:00",
                ["ErrorTimeSpan"] = "0.00:30:00",
                ["Filter"] = filter,
                ["StartMatch"] = Match("Start order"),
                ["EndMatch"] = Match("End order", "FAILED"),
                ["IncludeFileByTime"] = "EvaluateAll"
            };
        }

        /// <summary>
        /// The date pattern captures the leading stamp that Line writes, and the value pattern
        /// captures the number after "order", so "Start order 2" yields 2. Start matches pass an
        /// empty ErrorIfOnLine.
        /// </summary>
        private static JObject Match(string lineContains, string errorIfOnLine = "")
        {
            return new JObject
            {
                ["LineContains"] = lineContains,
                ["MatchDate"] = "^(\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2})",
                ["MatchDateGroups"] = "1",
                ["MatchValue"] = "order (\\d+)",
                ["MatchValueGroups"] = "1",
                ["ErrorIfOnLine"] = errorIfOnLine
            };
        }

        private static string Line(DateTime time, string text)
        {
            // The stamp must keep the form MatchDate expects: a four-digit year, two-digit fields,
            // then a space before the text.
            return time.ToString("yyyy-MM-dd HH:mm:ss") + " " + text;
        }

        private void Write(string name, params string[] lines)
        {
            // WriteAllLines replaces any file of that name and ends each line with a newline.
            File.WriteAllLines(Path.Combine(Folder, name), lines);
        }

        public void Dispose()
        {
            Api.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The agent's jobs through its web API, on log files written here: one order that ended in
    /// time, one still open past the warning time span and one whose end line reports a failure;
    /// two content rules, one a required line, one a forbidden word.
    /// </summary>
    public class LogFileEventsApiTests : IClassFixture<LogFileEventsAgent>
    {
        private const string SettingsFile = LogFileEventsAgent.SettingsFile;
        private readonly string _folder;
        private readonly AgentApi _api;

        public LogFileEventsApiTests(LogFileEventsAgent agent)
        {
            // A new instance per test, so the settings written here undo any change from the
            // previous test.
            agent.WriteSettings();
            _folder = agent.Folder;
            _api = agent.Api;
        }

        [Fact]
        public void SourceRatesEachEventFromItsLogLines()
        {
            var resources = (JArray)_api.Get("source")["Resources"];

            Assert.Equal(ResourceStatusCode.Ok, Status(resources, "Ended in time"));
            Assert.Equal(ResourceStatusCode.Warning, Status(resources, "Still open"));
            Assert.Equal(ResourceStatusCode.Error, Status(resources, "Failed"));
        }

        [Fact]
        public void SourceRatesAnEventPastTheErrorAfterOnePastTheWarning()
        {
            var resources = (JArray)_api.Get("source")["Resources"];

            // stuck.log holds one event past the warning and one past the error; the rule takes
            // the worse, Error.
            Assert.Equal(ResourceStatusCode.Error, Status(resources, "Stuck"));
        }

        [Fact]
        public void SourceRatesEachContentRuleFromTheFiles()
        {
            var resources = (JArray)_api.Get("source")["Resources"];

            Assert.Equal(ResourceStatusCode.Ok, Status(resources, "Orders started"));
            // ok.log contains "Start order", so "Orders started" is Ok; failed.log contains
            // "FAILED", so "No failures" is Error.
            Assert.Equal(ResourceStatusCode.Error, Status(resources, "No failures"));
        }

        [Fact]
        public void ShowDetailsListsTheOpenEvent()
        {
            var data = _api.Get("ShowDetails?resourceName=Still%20open&categoryName=Log%20File%20Events&applicationName=Orders&page=1")["Collection"]["Items"][0]["Data"];

            // The open event comes from late.log's "Start order 2", so the captured value is the
            // string "2".
            Assert.Equal("2", (string)data["Events"][0]["Value"]);
            Assert.Equal("late.log", (string)data["Events"][0]["StartMatchFilename"]);
        }

        /// <summary>
        /// Through the helper ShowLogFiles calls: under Mono, the list's URL-encoded paths load
        /// System.Web, which leaves the test process without its app settings for the next
        /// requests (the agent's own process keeps them).
        /// </summary>
        [Fact]
        public void ShowLogFilesListsTheMatchingFiles()
        {
            var settings = ServiceApi.LoadSettings(File.ReadAllText(SettingsFile));

            // Of the four files, only failed.log matches the "^failed" filter.
            var files = CheckLogFileHelper.GetLogFiles(settings, "Failed", 1, 25, 1).Files;

            Assert.Equal(new[] { "failed.log" }, files.Select(f => f.Name));
        }

        [Fact]
        public void DownloadLogFileGivesTheFileGzipped()
        {
            var path = Path.Combine(_folder, "ok.log");
            // The identifier is the full path, escaped for the query.
            var transfer = _api.Get("DownloadLogFile?resourceName=Ended%20in%20time&categoryName=Log%20File%20Events&applicationName=Orders&identifier=" + Uri.EscapeDataString(path))["Collection"]["Items"][0]["Data"];

            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)transfer["Content"])), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
                Assert.Equal(File.ReadAllText(path), reader.ReadToEnd());
        }

        [Fact]
        public void ClearErrorsStoresTheClearTime()
        {
            _api.Post("ClearErrors", new JObject { ["resourceName"] = "Failed", ["categoryName"] = "Log File Events", ["applicationName"] = "Orders" });

            var cleared = JObject.Parse(File.ReadAllText(SettingsFile))["LogFileEvents"].Single(e => (string)e["Name"] == "Failed");
            // The clear time must land in the settings file itself and be no more than a minute
            // old.
            Assert.True(DateTimeOffset.Parse((string)cleared["ClearDateTime"]) > DateTimeOffset.Now.AddMinutes(-1));
        }

        [Fact]
        public void SaveConfigurationRefusesABadRegularExpression()
        {
            var configuration = JObject.Parse(File.ReadAllText(SettingsFile));
            configuration["LogFileEvents"][0]["Filter"] = "(";

            var answer = _api.Post("SaveConfiguration", configuration.ToString());

            // LogFileEvents[0] is "Ended in time", so the message names it. Because the save is
            // refused, the file keeps "^ok".
            Assert.Equal("Log File Event: Ended in time, filter '(' is not a valid regular expression", (string)answer["Collection"]["Items"][0]["Data"]["Message"]);
            Assert.Equal("^ok", (string)JObject.Parse(File.ReadAllText(SettingsFile))["LogFileEvents"][0]["Filter"]);
        }

        [Fact]
        public void SourceAnswersAfterASaveWithoutContentRules()
        {
            var configuration = JObject.Parse(File.ReadAllText(SettingsFile));
            // The save has to succeed without the LogFileContents key, and source must still rate
            // events; the next constructor restores the content rules.
            configuration.Remove("LogFileContents");

            _api.Post("SaveConfiguration", configuration.ToString());

            Assert.Equal(ResourceStatusCode.Error, Status((JArray)_api.Get("source")["Resources"], "Failed"));
        }

        [Fact]
        public void ImportedConfigurationIsExported()
        {
            // Export returns the settings as JSON text in Data, which is parsed, edited and posted
            // back.
            var configuration = JObject.Parse((string)_api.Get("exportconfiguration")["Collection"]["Items"][0]["Data"]);
            configuration["Environment"] = "Production";

            _api.Post("ImportConfiguration", configuration.ToString());

            Assert.Equal("Production", (string)JObject.Parse((string)_api.Get("exportconfiguration")["Collection"]["Items"][0]["Data"])["Environment"]);
        }

        private static ResourceStatusCode Status(JArray resources, string name)
        {
            // Single throws if the name is missing or shared by two resources.
            return (ResourceStatusCode)(int)resources.Single(r => (string)r["Name"] == name)["StatusCode"];
        }
    }
}
