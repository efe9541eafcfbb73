/*
 * Runs the DataPower agent's host and checks its web API: the ratings from its first poll, a trap
 * sent with snmptrap, and saving and importing settings. The fixture writes the adjusted settings,
 * starts the database on 9606, and then starts the host, whose Init reads that file and rewrites
 * it. The client then calls the host on 9607 with the key the host holds. Each test instance's
 * Dispose writes back the text the host left, so no settings change outlives its test.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CYNOVIK.MonitorAgent.Tests;
using Newtonsoft.Json.Linq;
using SqlServer;
using Xunit;

namespace CYNOVIK.MonitorAgent.DataPower.Tests
{
    /// <summary>
    /// The SQL Server stand-in (the agent database) and the agent, started once for the class as
    /// its host starts it, on the settings shipped with it; the appliance is Debian's snmpd with
    /// 029's snmpd.conf on 127.0.0.1:9661 (started by .ci/run), traps come from snmptrap.
    /// </summary>
    public class DataPowerAgentFixture : IDisposable
    {
        public const string SettingsFile = "datapower.tests.settings.json";
        public const int TrapPort = 9663;

        /// <summary>
        /// The shipped settings name port 9605 and trap port 9662. Both are swapped so the agent
        /// reaches the database started on 9606 and listens on TrapPort, where SendTrap sends. If
        /// the shipped text spells either value differently, Replace leaves it as it is.
        /// </summary>
        public static readonly string Settings = File.ReadAllText("DataPowerSettings.json")
            .Replace("127.0.0.1,9605", "127.0.0.1,9606").Replace("\"TrapPort\": 9662", "\"TrapPort\": " + TrapPort);

        /// <summary>
        /// Opens two protected members of the host: its API connection's key, which the client must
        /// send, and OnStop, which Dispose calls.
        /// </summary>
        private class Host : DataPowerHost.DataPowerHost
        {
            public string Key => _apiConnection.XApiKey.ToString();

            public void Stop() => OnStop();
        }

        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "datapoweragent-" + Guid.NewGuid() + ".data");
        private readonly Host _host;

        public DataPowerAgentFixture()
        {
            // The host's Init reads this file and rewrites it, so it has to be written before the
            // host is made.
            File.WriteAllText(SettingsFile, Settings);
            Server = new SqlServerStandIn();
            // Started before the host so the host's polls can write to the database; each fixture
            // gets its own temp data file.
            Server.Start(9606, _dataFile);
            _host = new Host();
            _host.Init();
            // Read only after Init, so it keeps the defaults the host added; tests restore exactly
            // this text.
            StartSettings = File.ReadAllText(SettingsFile);
            Client = new AgentClient("http://127.0.0.1:9607/DataPower", _host.Key);
        }

        public SqlServerStandIn Server { get; }

        /// <summary>The settings file as the host wrote it at its start (with the defaults it adds).</summary>
        public string StartSettings { get; }

        public AgentClient Client { get; }

        /// <summary>Waits until the first poll has written the object status (the last it writes); the source is cached once asked.</summary>
        public void WaitForFirstPoll()
        {
            // At most 60 checks 500 ms apart, about 30 seconds. On timeout it returns without
            // throwing, and the caller's assertions then fail.
            for (int i = 0; i < 60 && !Server.Read(c => c.Get("IM_MonitorAgent_DataPower").Table("dbo.ObjectStatus").Rows.Any()); i++)
                Thread.Sleep(500);
        }

        public void Dispose()
        {
            // The host stops before the database it writes to, and the data file is deleted only
            // after both.
            _host.Stop();
            Server.Stop();
            File.Delete(_dataFile);
        }
    }

    public class DataPowerAgentTests : IClassFixture<DataPowerAgentFixture>, IDisposable
    {
        private const string Notification = "1.3.6.1.4.1.14685.3.1.10";
        private readonly DataPowerAgentFixture _fixture;
        private readonly AgentClient _client;

        public DataPowerAgentTests(DataPowerAgentFixture fixture)
        {
            _fixture = fixture;
            _client = fixture.Client;
        }

        public void Dispose()
        {
            // xUnit makes and disposes a new instance for each test, so this undoes
            // SaveConfiguration and ImportConfiguration after every test.
            File.WriteAllText(DataPowerAgentFixture.SettingsFile, _fixture.StartSettings);
        }

        private static void SendTrap(string text)
        {
            // The trap carries eight bindings under the notification OID. The text goes in .6 and
            // the string in .8, which the trap test reads back as LogText and EventCode. The empty
            // "" fills the uptime argument that snmptrap takes before the OID.
            var start = new ProcessStartInfo("snmptrap", string.Format(
                "-v2c -c public 127.0.0.1:{0} \"\" {1} {1}.1 i 4 {1}.2 i 3 {1}.3 s mpgw {1}.4 s OrdersGateway {1}.5 s 17 {1}.6 s \"{2}\" {1}.7 s default {1}.8 s 0x00330034",
                DataPowerAgentFixture.TrapPort, Notification, text)) { UseShellExecute = false };
            // EnvironmentVariables applies only with UseShellExecute false; MIBS is cleared for
            // the child process alone.
            start.EnvironmentVariables["MIBS"] = "";
            using (var process = Process.Start(start)) process.WaitForExit();
        }

        [Fact]
        public void SourceRatesTheLoadMemoryAndFileSystemsThePollRead()
        {
            _fixture.WaitForFirstPoll();
            // Keys join category and name: category 2 with "CPU" gives "2 CPU". ToDictionary
            // throws if two resources share a key.
            var status = _client.Get("source")["Resources"].ToDictionary(r => (int)r["CategoryId"] + " " + (string)r["Name"], r => (int)r["StatusCode"]);

            Assert.Equal(0, status["1 datapower1"]);
            Assert.Equal(1, status["2 CPU"]);
            Assert.Equal(0, status["3 Available memory"]);
            Assert.Equal(0, status["4 Internal space"]);
            Assert.Equal(2, status["4 Temporary space"]);
        }

        [Fact]
        public void SourceRatesTheServicesByTheirStates()
        {
            _fixture.WaitForFirstPoll();
            var services = _client.Get("source")["Resources"].Where(r => (int)r["CategoryId"] == 5).ToDictionary(r => (string)r["Name"], r => (int)r["StatusCode"]);

            Assert.Equal(2, services.Count);
            Assert.Equal(0, services["[DNSNameService] OrdersGateway"]);
            Assert.Equal(2, services["[DNSNameService] InvoicesProxy"]);
        }

        [Fact]
        public void TrapIsListedUnderItsNotificationRule()
        {
            _fixture.WaitForFirstPoll();
            SendTrap("Backend connection refused");

            JToken list = null;
            // list starts null, so the first request is always made. It then retries up to 20
            // times, 250 ms apart (about 5 seconds), until the rule lists a message.
            for (int i = 0; i < 20 && (list == null || !list["Messages"].Any()); i++)
            {
                Thread.Sleep(250);
                list = _client.Get("ListNotifications?resourceName=Gateway%20errors&categoryName=Notification%20Rule&applicationName=datapower1&page=1")["Collection"]["Items"][0]["Data"];
            }

            Assert.Equal("Backend connection refused", (string)list["Messages"][0]["LogText"]);
            Assert.Equal("0x00330034", (string)list["Messages"][0]["EventCode"]);
            // Parsed as en-US and checked against the local clock, so the message must be stamped
            // within the last minute.
            Assert.InRange(DateTime.Parse((string)list["Messages"][0]["DateTime"], CultureInfo.GetCultureInfo("en-US")), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void SaveConfigurationRefusesABadValue()
        {
            var settings = JObject.Parse(DataPowerAgentFixture.Settings);
            // A word where the agent keeps a number; the save must be refused, and the file must
            // still hold 90.
            settings["DaysToKeepNotifications"] = "thirty";

            var answer = _client.Post("SaveConfiguration", new JValue(settings.ToString()).ToString());

            Assert.Equal("Error while saving settings", (string)answer["Collection"]["Error"]["Title"]);
            Assert.Equal(90, (int)JObject.Parse(File.ReadAllText(DataPowerAgentFixture.SettingsFile))["DaysToKeepNotifications"]);
        }

        [Fact]
        public void ImportReplacesTheExportedConfiguration()
        {
            // The export's Data is the settings as JSON text, so it is parsed before the edit.
            var exported = JObject.Parse((string)_client.Get("exportconfiguration")["Collection"]["Items"][0]["Data"]);
            exported["DaysToKeepNotifications"] = 30;

            _client.Post("ImportConfiguration", new JValue(exported.ToString()).ToString());

            Assert.Equal(30, (int)JObject.Parse(File.ReadAllText(DataPowerAgentFixture.SettingsFile))["DaysToKeepNotifications"]);
        }
    }
}
