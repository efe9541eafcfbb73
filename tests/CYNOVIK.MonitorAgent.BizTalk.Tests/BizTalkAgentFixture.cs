using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CYNOVIK.MonitorAgent.BizTalk;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using Newtonsoft.Json.Linq;
using SqlServer;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.MonitorAgent.BizTalk.Tests
{
    /// <summary>
    /// The BizTalk agent as its host starts it (Core, from the settings file and the test
    /// App.config's endpoint), against the SQL Server stand-in on a free port and a fresh copy of
    /// the stand-in BizTalk group; calls its REST API with the key the agent writes to README.txt.
    /// </summary>
    public sealed class BizTalkAgentFixture : IDisposable
    {
        /// <summary>
        /// Operations are appended to this, so they are passed without a leading slash, e.g. Url +
        /// "x" gives ".../BizTalkTests/x".
        /// </summary>
        public const string Url = "http://127.0.0.1:9551/BizTalkTests/";

        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        /// <summary>
        /// A new Guid gives each fixture its own data file, which Dispose deletes.
        /// </summary>
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "biztalk-tests-" + Guid.NewGuid() + ".data");
        private readonly Core _core;
        private readonly string _key;

        public BizTalkAgentFixture()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var group = Path.Combine(folder, "BizTalkGroup");
            Directory.CreateDirectory(group);
            // Seed files overwrite same-named files. Files already in BizTalkGroup that are not in
            // the seed are kept.
            foreach (var file in Directory.GetFiles(Path.Combine(folder, "BizTalkGroup.seed")))
                File.Copy(file, Path.Combine(group, Path.GetFileName(file)), true);
            // This is the folder StandInFolder reads when no WindowsHostFolder setting is given,
            // so the event log and task files come from WindowsHost.seed.
            var windowsHost = Path.Combine(folder, "WindowsHost");
            Directory.CreateDirectory(windowsHost);
            foreach (var file in Directory.GetFiles(Path.Combine(folder, "WindowsHost.seed")))
                File.Copy(file, Path.Combine(windowsHost, Path.GetFileName(file)), true);

            _sql.Start(0, _dataFile);
            var server = "127.0.0.1," + _sql.Port;
            // The group's message box and tracking database are on this server.
            var management = _sql.Catalog.Get("BizTalkMgmtDb");
            // This is done after Start because the server string needs the chosen port.
            foreach (var row in management.Table("dbo.adm_MessageBox").Rows) management.Table("dbo.adm_MessageBox").Set(row, "DBServerName", server);
            foreach (var row in management.Table("dbo.adm_Group").Rows) management.Table("dbo.adm_Group").Set(row, "TrackingDBServerName", server);

            ConnectionString = "Data Source=" + server + ";Initial Catalog=BizTalkMgmtDb;User ID=biztalk;Password=biztalk";
            // Written before the settings are read below, so the agent gets this database server
            // and these thresholds.
            File.WriteAllText(Path.Combine(folder, "biztalk.tests.settings.json"), new JObject
            {
                ["Environment"] = "Test",
                ["Version"] = "1.5",
                ["ConnectionString"] = ConnectionString,
                ["UseMonitorAgentDatabase"] = true,
                ["MonitorAgentConnectionString"] = "Data Source=" + server + ";Initial Catalog=IM_MonitorAgent_BizTalk;User ID=biztalk;Password=biztalk",
                ["SuspendedMessagesBodyVisibility"] = true,
                ["SuspendedMessagesContextVisibility"] = true,
                ["PipelineWarnForMissingTracking"] = true,
                ["SuspendedInstancesThreshold"] = new JObject { ["WarningThreshold"] = 0, ["ErrorThreshold"] = 2, ["WarningTimeSpan"] = "08:00:00", ["ErrorTimeSpan"] = "1.00:00:00", ["SpecificSuspendedInstancesThreshold"] = new JArray() },
                ["ActiveInstancesThreshold"] = new JObject { ["WarningThreshold"] = 1000, ["ErrorThreshold"] = 2000, ["SpecificActiveInstancesThreshold"] = new JArray() },
                ["ApplicationFilters"] = new JArray(),
                ["ResourceFilters"] = new JArray()
            }.ToString());

            // What BizTalkHost.Init does.
            var model = CYNOVIK.Libraries.ServiceApi.ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            model = Core.RefreshToLatestVersion(model);
            IServiceSettings settings = new ExtendedServiceSettings { ServiceName = "BizTalk" };
            // Settings is passed by ref, so it is assigned to the property only after this call
            // has set it.
            ServiceApi.UpdateServiceSettingsFromModel(ref settings, model);
            Settings = settings;
            // Settings was captured before this call, so if Core reassigns its ref argument, the
            // property does not see it.
            _core = new Core(ref settings);

            // This must come after Core is constructed. A line "Authentication Key: 'k1'" gives
            // "k1": the text after the last colon, trimmed of spaces and quotes. First throws if
            // no line names the key.
            _key = File.ReadAllLines(Path.Combine(folder, "README.txt"))
                .First(line => line.Contains("Authentication Key")).Split(':').Last().Trim().Trim('\'');
        }

        public string ConnectionString { get; }

        public IServiceSettings Settings { get; }

        public JObject Get(string operation)
        {
            return Send("GET", operation, null);
        }

        public JObject Post(string operation, JToken body)
        {
            // The body is sent compact, on one line.
            return Send("POST", operation, body.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>A call as a caller without the key makes it: no X-ApiKey header.</summary>
        public JObject SendWithoutKey(string method, string operation, JToken body = null)
        {
            // A null key makes Send add no X-ApiKey header. A null body sends no content.
            return Send(method, operation, body?.ToString(Newtonsoft.Json.Formatting.None), null);
        }

        /// <summary>The Data of the items of an answer.</summary>
        public static JToken[] Items(JObject answer)
        {
            // A missing Collection or Items gives an empty array. An item without Data gives a
            // null entry.
            var items = answer["Collection"]?["Items"] as JArray;
            return items == null ? new JToken[0] : items.Select(i => i["Data"]).ToArray();
        }

        private JObject Send(string method, string operation, string body)
        {
            return Send(method, operation, body, _key);
        }

        private JObject Send(string method, string operation, string body, string key)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + operation);
            request.Method = method;
            if (key != null) request.Headers["X-ApiKey"] = key;
            // Each call closes its connection instead of reusing it.
            request.KeepAlive = false;
            if (body != null)
            {
                request.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An HTTP error status with a response is read like a success. A WebException with
                // no response, such as a refused connection, propagates.
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                // A body that does not start with "{", such as an array, plain text or an empty
                // body, is wrapped, e.g. "" becomes {"Value":""}.
                return text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["Value"] = text };
            }
        }

        public void Dispose()
        {
            // Core is stopped before the database server it was given.
            _core.Stop();
            _sql.Stop();
            File.Delete(_dataFile);
        }
    }
}
