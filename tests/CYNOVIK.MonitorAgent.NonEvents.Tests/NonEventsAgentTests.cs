/*
 * Starts the NonEvents host as a separate mono-service process in its own folder, with a log views
 * web API served in this process, and tests the agent through its REST API. The fixture points the
 * shipped settings at port 9330, deletes README.txt, starts LogViewsServer and launches
 * mono-service. It then polls README.txt for the key to build the AgentClient, and on Dispose
 * kills the process whose id is in the lock file. Each test instance restores the settings file on
 * Dispose, so a test that writes settings leaves the next one the fixture's settings. The last
 * test calls SourceManager directly, without the process.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CYNOVIK.MonitorAgent.Tests;
using LogViewsWebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CYNOVIK.MonitorAgent.NonEvents.Tests
{
    /// <summary>
    /// The web API stand-in (in this process) and the agent, started once for the class as users
    /// start it: mono-service with the host, in the host's folder. (Anywhere else, and in the test
    /// runner's own process, the agent loses its app settings at its first search: once Mono's
    /// System.Web is used, the config file is looked for in the working folder.)
    /// </summary>
    public class NonEventsAgentFixture : IDisposable
    {
        /// <summary>
        /// The host's folder, found from the executable's path relative to the working folder.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(Path.GetFullPath("CYNOVIK.MonitorAgent.NonEventsHost.exe"));

        public static readonly string SettingsFile = Path.Combine(Folder, "NonEvents.Settings.json");

        /// <summary>
        /// The shipped settings with the log views address moved from port 9320 to 9330, where this
        /// fixture's server listens. They are read once, before the constructor rewrites the file.
        /// </summary>
        public static readonly string Settings = File.ReadAllText(SettingsFile).Replace("127.0.0.1:9320", "127.0.0.1:9330");

        private readonly LogViewsServer _logViews;
        /// <summary>
        /// mono-service writes the agent's process id to this file (-l), and Dispose reads it back.
        /// </summary>
        private readonly string _lockFile = Path.Combine(Folder, "agent.lock");

        public NonEventsAgentFixture()
        {
            File.WriteAllText(SettingsFile, Settings);
            // Deleting the old README.txt makes the poll wait for the one this process writes, not
            // a key left by an earlier run.
            File.Delete(Path.Combine(Folder, "README.txt"));
            _logViews = new LogViewsServer(9330, Path.GetFullPath("LogViews.data.json"));
            _logViews.Start();

            // The executable path is absolute, and the process runs in the host's folder.
            var start = new ProcessStartInfo("mono-service", "--debug -l:" + _lockFile + " " + Path.GetFullPath("CYNOVIK.MonitorAgent.NonEventsHost.exe"))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            // MONO_IOMAP=all makes Mono ignore case and path separator differences when it opens
            // files.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The Process object is not kept; the agent is stopped through the lock file.
            Process.Start(start);

            // The key is in README.txt (in the working folder) once the API is open.
            for (var i = 0; i < 300 && Client == null; i++)
            {
                // Up to 300 tries, 100 ms apart (about 30 s); if no key turns up, Client stays
                // null.
                Thread.Sleep(100);
                var readme = Path.Combine(Folder, "README.txt");
                // Takes the first line that starts with "Authentication Key:"; for "Authentication
                // Key: abc" the key is abc.
                var key = File.Exists(readme) ? File.ReadAllLines(readme).FirstOrDefault(l => l.StartsWith("Authentication Key:")) : null;
                if (key != null)
                    Client = new AgentClient("http://127.0.0.1:9321/Api/v1", key.Split(':')[1].Trim());
            }
        }

        /// <summary>
        /// Set once the key is read, or null if README.txt never showed one.
        /// </summary>
        public AgentClient Client { get; }

        public void Dispose()
        {
            // Sends kill to the process id in the lock file, and waits only for the kill command
            // to exit.
            Process.Start("kill", File.ReadAllText(_lockFile).Trim()).WaitForExit();
            _logViews.Dispose();
        }
    }
    /// <summary>
    /// The agent started as its host starts it, on the settings and log views shipped with it (the
    /// views served by the web API stand-in on another port), and called over its REST API. Each
    /// test starts from the shipped settings.
    /// </summary>
    public class NonEventsAgentTests : IClassFixture<NonEventsAgentFixture>, IDisposable
    {
        private static readonly string SettingsFile = NonEventsAgentFixture.SettingsFile;

        private readonly AgentClient _client;

        public NonEventsAgentTests(NonEventsAgentFixture fixture)
        {
            _client = fixture.Client;
        }

        public void Dispose()
        {
            // Puts back the fixture's settings after each test, including tests that wrote the
            // file or imported settings.
            File.WriteAllText(SettingsFile, NonEventsAgentFixture.Settings);
        }

        /// <summary>
        /// categoryName is always x; the resource and application names are escaped because they
        /// contain spaces, commas and quotes.
        /// </summary>
        private static string Query(string resource, string application) =>
            "?resourceName=" + Uri.EscapeDataString(resource) + "&categoryName=x&applicationName=" + Uri.EscapeDataString(application);

        [Fact]
        public void SourceRatesFullIntervalsAndAckNaks()
        {
            // Maps each resource name to its status code.
            var resources = _client.Get("source")["Resources"].ToDictionary(r => (string)r["Name"], r => (int)r["StatusCode"]);

            Assert.Equal(0, resources["Invoices"]);
            Assert.Equal(1, resources["Payments"]);
            Assert.Equal(2, resources["Shipments"]);
            Assert.Equal(2, resources["Order responses"]);
            Assert.Equal(1, resources["Invoice receipts"]);
            // A monthly interval is its own resource, named after its view followed by its day
            // range.
            Assert.Equal(0, resources["Invoices, Monthly Interval: '1:st - last day of month'"]);
        }

        [Fact]
        public void IntervalDetailsCountTheViewsEvents()
        {
            // The details count the events the log views return for Invoices; there are 5 of them.
            var data = _client.Get("ShowFullIntervalStatus" + Query("Invoices", "Invoices"))["Collection"]["Items"][0]["Data"];

            Assert.Equal(5, (int)data["NumberOfLogs"]);
        }

        [Fact]
        public void MissingAndDelayedAckNaksNameTheirGroups()
        {
            var missing = _client.Get("ShowMissingAckNaks" + Query("Order responses", "Order responses"))["Collection"]["Items"][0]["Data"];
            var delayed = _client.Get("ShowDelayedAckNaks" + Query("Invoice receipts", "Invoice receipts"))["Collection"]["Items"][0]["Data"];

            // Each group's Values names the reference that is missing or delayed.
            Assert.Equal(new[] { "PO-1002" }, missing["Groups"].Select(g => (string)g["Values"]).ToArray());
            Assert.Equal(new[] { "INV-2001" }, delayed["Groups"].Select(g => (string)g["Values"]).ToArray());
        }

        [Fact]
        public void SavedFullIntervalIsWrittenToTheSettings()
        {
            // -1 is passed for the warning limits and errorMax, with only errorMin 0 and the new
            // 05:00:00 span set.
            var reply = _client.Post("SaveFullInterval", JsonConvert.SerializeObject(new
            {
                resourceName = "Shipments", categoryName = "Non Events - Full Interval", applicationName = "Shipments", description = "Shipments",
                timeSpan = "05:00:00", warningMin = -1, warningMax = -1, warningLogText = "", errorMin = 0, errorMax = -1, errorLogText = ""
            }));

            Assert.True((bool)reply["Collection"]["Items"][0]["Data"]["StatusOk"]);
            // The saved file is read back directly to find the Shipments view.
            var shipments = JObject.Parse(File.ReadAllText(SettingsFile))["NonEventViews"].Single(v => (string)v["Name"] == "Shipments");
            Assert.Equal("05:00:00", (string)shipments["TimeConfiguration"]["TimeSpan"]);
        }

        [Fact]
        public void ConfigurationRefusesABadTimeSpanAndImportsAnExport()
        {
            // The export gives the settings as JSON text.
            var exported = (string)_client.Get("exportconfiguration")["Collection"]["Items"][0]["Data"];
            var bad = JObject.Parse(exported);
            bad["NonEventViews"][0]["TimeConfiguration"]["TimeSpan"] = "two hours";

            // SerializeObject of a string sends the settings as one JSON string literal.
            var refused = _client.Post("SaveConfiguration", JsonConvert.SerializeObject(bad.ToString()))["Collection"];
            var imported = _client.Post("ImportConfiguration", JsonConvert.SerializeObject(exported.Replace("Payments received", "Payments imported")))["Collection"];

            Assert.Equal("400", (string)refused["Error"]["Code"]);
            Assert.Equal("The Non Events 'Invoices', full interval two hours is not a valid time span", (string)refused["Items"][0]["Data"]["Message"]);
            // Error is a JSON null token when there is no error; this turns it into a C# null, so
            // any real error object fails the assertion.
            Assert.Null(imported["Error"].Type == JTokenType.Null ? null : imported["Error"]);
            // The import was written to the settings file.
            Assert.Contains("Payments imported", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void ImportRefusesABadTimeSpan()
        {
            var bad = JObject.Parse(NonEventsAgentFixture.Settings);
            bad["NonEventViews"][0]["TimeConfiguration"]["TimeSpan"] = "ten ages";

            var refused = _client.Post("ImportConfiguration", JsonConvert.SerializeObject(bad.ToString()))["Collection"];

            Assert.Equal("400", (string)refused["Error"]["Code"]);
            // The refused import leaves the settings file without the bad value.
            Assert.DoesNotContain("ten ages", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void SingleDayMonthlyIntervalShowsItsDetails()
        {
            var settings = JObject.Parse(NonEventsAgentFixture.Settings);
            // With EndDay 1, the first monthly interval's resource is named '1:st' rather than a
            // range; the agent reads the file written here, and Dispose restores it.
            settings["NonEventViews"][0]["MonthlyIntervals"][0]["EndDay"] = 1;
            File.WriteAllText(SettingsFile, settings.ToString());

            var data = _client.Get("ShowMonthlyIntervalStatus" + Query("Invoices, Monthly Interval: '1:st'", "Invoices"))["Collection"]["Items"][0]["Data"];

            Assert.Equal("Non Event: Invoices", (string)data["Name"]);
        }

        [Fact]
        public void MonthlyIntervalOverTheMonthEndEndsThisMonth()
        {
            // From noon on the 3rd, an interval from day 25 to day 5 crosses the month end: it
            // starts on the 25th of the previous month and ends on the 5th of the current month.
            var dates = SourceManager.GetDatesForMonthlyInterval(new DateTime(2026, 3, 3, 12, 0, 0), new Models.Settings.MonthlyInterval { StartDay = 25, EndDay = 5 });

            Assert.Equal(new DateTime(2026, 2, 25), dates.Start);
            Assert.Equal(new DateTime(2026, 3, 5), dates.End.Date);
        }
    }
}
