/*
 * Hosts a Dynamics CRM monitor agent inside the test process and gives tests its REST API. The
 * constructor prepares everything in a fixed order. First it places a SqlPackage copy and writes
 * the organization data files. Then it starts a database server whose port is read back and writes
 * the settings file that points at it. After a manual installer run, it builds the Core from those
 * settings and reads the key. Get and Post go through Send, which adds the key header and turns
 * every answer, error statuses included, into a JObject.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using Newtonsoft.Json.Linq;
using SqlServer;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Tests
{
    /// <summary>
    /// The Dynamics CRM agent as its host starts it (Core, which first runs the database installer,
    /// from the settings file and the test App.config's endpoint), against the SQL Server stand-in
    /// on a free port, SqlPackage where the installer looks for it, and a stand-in CRM organization
    /// written with dates relative to now; calls its REST API with the key the agent writes to README.txt.
    /// </summary>
    public sealed class DynamicsCRMAgentFixture : IDisposable
    {
        /// <summary>
        /// Operations are appended directly to this base, so it must keep its trailing slash.
        /// </summary>
        public const string Url = "http://127.0.0.1:9660/DynamicsCRMTests/";
        /// <summary>
        /// Used as the OrganizationUri in Settings. Its host name is also the name of the folder
        /// the organization files go into.
        /// </summary>
        public const string Organization = "https://contoso.crm.test";

        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        /// <summary>
        /// A Guid in the name keeps each fixture's data file apart; Dispose deletes it.
        /// </summary>
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "crm-tests-" + Guid.NewGuid() + ".data");
        private readonly Core _core;
        private readonly string _key;

        public DynamicsCRMAgentFixture()
        {
            Folder = AppDomain.CurrentDomain.BaseDirectory;
            // From here on, relative paths in this process resolve against the output folder,
            // where the settings file and README.txt are written.
            Environment.CurrentDirectory = Folder;
            InstallSqlPackage();
            WriteOrganization(Path.Combine(Folder, "CrmOrganizations.tests", "contoso.crm.test"));

            _sql.Start(0, _dataFile);
            // Written only after the server starts, because the connection string needs its port.
            // It is in place before the installer runs and before the settings are read back.
            File.WriteAllText(Path.Combine(Folder, "DynamicsCRMSettings.json"), Settings("Test", "Server=127.0.0.1," + _sql.Port + ";Database=IM_MonitorAgent_DynamicsCRM;User Id=sa;Password=any;Enlist=false").ToString());

            // The first install is made by hand (the agent's unattended run only updates).
            InstallOutput = RunInstaller("", "y");

            // What DynamicsCRMHost.Init does.
            var model = Core.RefreashToLatestVersion(CYNOVIK.Libraries.ServiceApi.ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>());
            // ServiceName, the environment from the file and a cache time of 10 are set here.
            // UpdateServiceSettingsFromModel then copies the rest from the model, taking the
            // settings by ref.
            var extended = new ExtendedServiceSettings { ServiceName = "Dynamics CRM", Environment = model.Environment, DefaultCacheTime = 10 };
            Core.UpdateServiceSettingsFromModel(ref extended, model);
            // A ref argument must match the parameter type exactly, so the typed settings are
            // assigned to an IServiceSettings variable for Core.
            IServiceSettings settings = extended;
            _core = new Core(ref settings);

            // Takes the first README line containing Authentication Key, keeps what follows its
            // last colon, and strips spaces and single quotes. For example, a line Authentication
            // Key: 'abc' gives abc.
            _key = File.ReadAllLines(Path.Combine(Folder, "README.txt"))
                .First(line => line.Contains("Authentication Key")).Split(':').Last().Trim().Trim('\'');
        }

        public string Folder { get; }

        public string InstallOutput { get; }

        /// <summary>Runs the database installer from the agent's folder, answering its question.</summary>
        public string RunInstaller(string arguments, string answer)
        {
            // Runs with the agent folder as working directory. Input and output are redirected so
            // the answer can be typed and the output returned.
            var start = new ProcessStartInfo(Path.Combine(Folder, "IM.Installer.MonitorAgent.DynamicsCRMDatabase.exe"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            using (var process = Process.Start(start))
            {
                // The answer goes as one line and input is then closed, so any further read by the
                // installer meets end of input instead of waiting.
                process.StandardInput.WriteLine(answer);
                process.StandardInput.Close();
                // All output is read before WaitForExit, because waiting first could block once
                // the output pipe fills.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Builds settings JSON with one online organization. Time spans use d.hh:mm:ss. Workflows
        /// warn at 8 hours and err at 16, with 14 days of history and at most 100 entries. Inactive
        /// users warn at 7 days and err at 30. The license usage limits are 2 and 5.
        /// </summary>
        public static JObject Settings(string environment, string connectionString)
        {
            return new JObject
            {
                ["Environment"] = environment,
                ["Debug"] = false,
                ["Version"] = "1.4",
                ["CultureInfo"] = "en-US",
                ["MonitorAgentConnectionString"] = connectionString,
                ["DynamicCRMOnlines"] = new JArray(new JObject
                {
                    ["Name"] = "Contoso",
                    ["OrganizationUri"] = Organization,
                    ["Username"] = "monitor@contoso.test",
                    ["Password"] = "secret",
                    ["LicenseUsage"] = new JObject { ["EvaluationType"] = 1, ["WarningLimit"] = 2, ["ErrorLimit"] = 5 },
                    ["WorkflowOptions"] = new JObject
                    {
                        ["Enabled"] = true, ["IncludeDraft"] = true, ["TimeEvaluateReadyWaitingForResources"] = true, ["TimeEvaluateSuspendedWaiting"] = true,
                        ["ErrorFailedWorkflow"] = true, ["ErrorFailedProcessingStep"] = false,
                        ["WarningTimeSpan"] = "08:00:00", ["ErrorTimeSpan"] = "16:00:00", ["HistoryTimeSpan"] = "14.00:00:00", ["HistorySize"] = 100
                    },
                    ["WorkflowSpecifics"] = new JArray(),
                    ["ProcessingStepSpecifics"] = new JArray(),
                    ["InactiveUserOptions"] = new JObject { ["Enabled"] = true, ["WarningTimeSpan"] = "7.00:00:00", ["ErrorTimeSpan"] = "30.00:00:00", ["HistoryTimeSpan"] = "14.00:00:00" },
                    ["InactiveUserSpecifics"] = new JArray()
                })
            };
        }

        /// <summary>
        /// The installer finds SqlPackage under the local Program Files folder, which off Windows
        /// is a folder named "C:\Program Files\Microsoft SQL Server" in the working folder; Mono
        /// starts it by that name with slashes ("C:/Program Files/..."): a link joins the two.
        /// </summary>
        private void InstallSqlPackage()
        {
            // Path.Combine treats C: as an ordinary folder name here, so the copy lands in
            // Folder/C:/Program Files/Microsoft SQL Server/150/DAC/bin.
            var bin = Path.Combine(Folder, "C:", "Program Files", "Microsoft SQL Server", "150", "DAC", "bin");
            Directory.CreateDirectory(bin);
            // Overwrite is on, so a rerun in the same folder replaces the earlier copy.
            File.Copy(Path.Combine(Folder, "SqlPackage.exe"), Path.Combine(bin, "SqlPackage.exe"), true);
            // Creates, in Folder, one entry whose name contains backslashes and points at the
            // nested forward-slash path. The -f and -n flags replace an existing link instead of
            // creating a new one inside its target.
            using (var link = Process.Start(new ProcessStartInfo("ln", "-sfn \"C:/Program Files/Microsoft SQL Server\" \"C:\\Program Files\\Microsoft SQL Server\"") { UseShellExecute = false, WorkingDirectory = Folder }))
            {
                link.WaitForExit();
            }
        }

        /// <summary>
        /// Returns the UTC time the given number of days ago, as yyyy-MM-ddTHH:mm:ssZ. Fractions
        /// work, so Ago(0.5) is twelve hours ago.
        /// </summary>
        private static string Ago(double days) => DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-ddTHH:mm:ssZ");

        /// <summary>
        /// The shape written for lookup fields: the entity's logical name, its id and its display
        /// name.
        /// </summary>
        private static JObject Reference(string logicalName, string id, string name) => new JObject { ["LogicalName"] = logicalName, ["Id"] = id, ["Name"] = name };

        private static void WriteOrganization(string folder)
        {
            Directory.CreateDirectory(folder);
            // Writes each entity to its own file, named after the entity with .json.
            Action<string, JToken> write = (name, data) => File.WriteAllText(Path.Combine(folder, name + ".json"), data.ToString());
            write("organization", new JObject { ["Username"] = "monitor@contoso.test", ["Password"] = "secret", ["Version"] = "9.2.1.0", ["LicenseType"] = "Online", ["AvailableCount"] = 10 });

            // Each user tuple holds an id, a login, a full name and the days since that user's one
            // audit entry. The values 1, 10 and 40 fall below, between and beyond the 7-day and
            // 30-day inactive-user spans in Settings.
            var users = new[] { ("00000000-0000-0000-0001-000000000001", "monitor@contoso.test", "Monitor Account", 1.0), ("00000000-0000-0000-0001-000000000002", "anna@contoso.test", "Anna Berg", 10.0), ("00000000-0000-0000-0001-000000000003", "olof@contoso.test", "Olof Holm", 40.0) };
            write("systemuser", new JArray(users.Select(u => new JObject { ["systemuserid"] = u.Item1, ["domainname"] = u.Item2, ["fullname"] = u.Item3, ["createdon"] = Ago(400), ["isdisabled"] = false, ["islicensed"] = true })));
            // One audit entry per user, whose objectid references that user. The id's last digit
            // is the user's position plus one, which keeps it a well-formed Guid only up to nine
            // entries.
            write("audit", new JArray(users.Select((u, i) => new JObject
            {
                ["auditid"] = "00000000-0000-0000-0002-00000000000" + (i + 1), ["objectid"] = Reference("systemuser", u.Item1, u.Item3),
                ["createdon"] = Ago(u.Item4), ["action"] = 64, ["operation"] = 4
            })));

            // Both workflows carry this value as solutionid, while the processing steps belong to
            // the solution written below.
            const string system = "fd140aae-4df4-11dd-bd17-0019b9312238";
            // The activeworkflowid references, ending in a1 and a2, are the same ids the async
            // operations below use as workflowactivationid.
            write("workflow", new JArray(
                new JObject { ["workflowid"] = "00000000-0000-0000-0003-000000000001", ["name"] = "Send welcome mail", ["statecode"] = 1, ["category"] = 0, ["createdon"] = Ago(100), ["activeworkflowid"] = Reference("workflow", "00000000-0000-0000-0003-0000000000a1", "Send welcome mail"), ["solutionid"] = system },
                new JObject { ["workflowid"] = "00000000-0000-0000-0003-000000000002", ["name"] = "Sync orders", ["statecode"] = 1, ["category"] = 0, ["createdon"] = Ago(90), ["activeworkflowid"] = Reference("workflow", "00000000-0000-0000-0003-0000000000a2", "Sync orders"), ["solutionid"] = system }));
            write("solution", new JArray(new JObject { ["solutionid"] = "00000000-0000-0000-0004-000000000001", ["uniquename"] = "ContosoPlugins", ["isvisible"] = true, ["ismanaged"] = true }));
            // Two processing steps of that solution, both with statecode 0 and mode 1.
            write("sdkmessageprocessingstep", new JArray(new JObject
            {
                ["sdkmessageprocessingstepid"] = "00000000-0000-0000-0005-000000000001", ["name"] = "AccountPlugin: Create of account", ["statecode"] = 0, ["mode"] = 1,
                ["introducedversion"] = "2.1", ["createdon"] = Ago(80), ["solutionid"] = "00000000-0000-0000-0004-000000000001"
            }, new JObject
            {
                // Named like the workflow "Sync orders" (ignoring case): its resource is "sync orders [1]".
                ["sdkmessageprocessingstepid"] = "00000000-0000-0000-0005-000000000002", ["name"] = "sync orders", ["statecode"] = 0, ["mode"] = 1,
                ["introducedversion"] = "2.1", ["createdon"] = Ago(70), ["solutionid"] = "00000000-0000-0000-0004-000000000001"
            }));

            // Builds one async operation with statecode 3, every timestamp set to the same moment
            // days ago. activation links it to a workflow and step to a processing step; either
            // may be null, and then that reference is left out.
            Func<int, string, string, int, double, string, JObject> run = (i, activation, step, status, days, message) =>
            {
                var r = new JObject
                {
                    ["asyncoperationid"] = "00000000-0000-0000-0006-00000000000" + i, ["createdon"] = Ago(days), ["startedon"] = Ago(days), ["modifiedon"] = Ago(days),
                    ["completedon"] = Ago(days), ["statecode"] = 3, ["statuscode"] = status, ["regardingobjectid"] = Reference("account", "00000000-0000-0000-0007-00000000000" + i, "Account " + i),
                    ["friendlymessage"] = message, ["message"] = message
                };
                if (activation != null) r["workflowactivationid"] = Reference("workflow", activation, "activation");
                if (step != null) r["owningextensionid"] = Reference("sdkmessageprocessingstep", step, "step");
                return r;
            };
            // Operations 1 and 2 run the two workflows, with 2 carrying statuscode 31 and a
            // message; 3 and 4 run the two steps. At 0.1, 0.05, 0.2 and 0.3 days, that is 2.4,
            // 1.2, 4.8 and 7.2 hours ago, all fall inside the 8-hour warning span in Settings.
            write("asyncoperation", new JArray(
                run(1, "00000000-0000-0000-0003-0000000000a1", null, 30, 0.1, null),
                run(2, "00000000-0000-0000-0003-0000000000a2", null, 31, 0.05, "The ERP endpoint refused the order"),
                run(3, null, "00000000-0000-0000-0005-000000000001", 30, 0.2, null),
                run(4, null, "00000000-0000-0000-0005-000000000002", 30, 0.3, null)));
        }

        public JObject Get(string operation) => Send("GET", operation, null);

        /// <summary>
        /// Bodies are sent as compact JSON text.
        /// </summary>
        public JObject Post(string operation, JToken body) => Send("POST", operation, body.ToString(Newtonsoft.Json.Formatting.None));

        /// <summary>The Data of the items of an answer.</summary>
        public static JToken[] Items(JObject answer)
        {
            // An answer without Collection or without Items gives an empty array instead of
            // throwing.
            var items = answer["Collection"]?["Items"] as JArray;
            return items == null ? new JToken[0] : items.Select(i => i["Data"]).ToArray();
        }

        private JObject Send(string method, string operation, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + operation);
            request.Method = method;
            // Every request carries the key read from README.txt in the X-ApiKey header.
            request.Headers["X-ApiKey"] = _key;
            // With KeepAlive off, each request opens its own connection. The timeout of 150,000 ms
            // allows 150 seconds per call.
            request.KeepAlive = false;
            request.Timeout = 150000;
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
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                // Only an answer starting with { is parsed as JSON. Any other text is wrapped
                // under Value, including a brace with whitespace before it.
                return text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["Value"] = text };
            }
        }

        public void Dispose()
        {
            // The agent is stopped before the database server it connects to, and the data file is
            // deleted only after that server has stopped.
            _core.Stop();
            _sql.Stop();
            File.Delete(_dataFile);
        }
    }
}
