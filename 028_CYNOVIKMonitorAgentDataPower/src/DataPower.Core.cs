namespace CYNOVIK.MonitorAgent.DataPower
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceModel;
    using DAL.Data;
    using CYNOVIK.Libraries.MonitorAgents;
    using CYNOVIK.Libraries.ServiceApi;
    using CYNOVIK.MonitorAgent.DataPower.Connectors;
    using CYNOVIK.MonitorAgent.DataPower.Models;
    using CYNOVIK.MonitorAgent.DataPower.Models.Data;
    using CYNOVIK.MonitorAgent.DataPower.Models.Settings;
    using CYNOVIK.MonitorAgent.DataPower.WorkerItems;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Common.Time;
    using VALRITO.Libraries.Service.Contracts;

    /// <summary>
    /// Code for the service.
    /// </summary>
    public class Core: MonitorAgentWorkItemControllerServiceCore
    {
        private readonly List<SnmpConnector> snmpConnectors = new List<SnmpConnector>();
        /// <summary>Initializes a new instance of the <see cref="Core"/> class.</summary>
        /// <param name="settings">Settings to use when creating service.</param>
        /// <exception cref="System.Exception">Thrown when two DataPowers share the same SNMP trap port.</exception>
        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
            var serviceSettings = (ExtendedServiceSettings)settings;
            // Poll interval for each status request work item, in milliseconds: 30.0 * 1000 =
            // 30000.
            const double workerItemsInterval = 30.0 * 1000; // 30 seconds
            var dataPowerSettings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();

            // Check to see if there are any duplicate snmp server ports
            var distinctPorts = dataPowerSettings.DataPowerSnmps.Select(dps => dps.TrapPort).Distinct();
            // Counts configured entries against distinct trap ports, so two entries on the same
            // port (for example two on 162) fail construction before any work item or listener is
            // created.
            if (dataPowerSettings.DataPowerSnmps.Count != distinctPorts.Count())
            {
                throw new Exception("Each data power MUST have there own SNMP port");
            }

            // Add the "clean" work item to remove old data in the database
            WorkerItems.DatabaseCleanupWorkerItem databaseCleanupWorkerItem = new WorkerItems.DatabaseCleanupWorkerItem(TimeHelper.SecondsToMilliseconds(20), _currentUser, ref _settings);
            this.workItemController.AddWorkItem(databaseCleanupWorkerItem, false);

            // Start a "monitor" to get the current firmware version, etc. from the DataPower, it will start
            // on its own thread interval so that it's checked separately from all other DataPower monitors.
            int threadNumber = 0;
            // Each configured DataPower gets its own request work item on its own thread number
            // (0, 1, 2, ...) and its own SNMP trap listener.
            foreach (DataPowerSnmp dataPowerSnmp in dataPowerSettings.DataPowerSnmps)
            {
                DataPowerDataAccess dataAccess = new DataPowerDataAccess(serviceSettings.MonitorAgentConnectionString);
                DbDataPower dataPowerFromDatabase = dataAccess.SelectByName(dataPowerSnmp.Name);
                // A DataPower already stored under the same name reuses its database id, so
                // restarts do not create duplicate rows.
                if (dataPowerFromDatabase != null)
                {
                    dataPowerSnmp.DataPowerId = dataPowerFromDatabase.DataPowerId;
                }
                else
                {
                    // A new row is seeded with an empty firmware status and a 1990-01-01 UTC
                    // timestamp, which is older than any real poll.
                    dataAccess.Insert(new DpStatusFirmwareVersion2(), dataPowerSnmp.Name, new DateTimeOffset(new DateTime(1990, 1, 1), TimeSpan.Zero));
                }

                RequestWorkerItem requestWorkerItem = new RequestWorkerItem(dataPowerSnmp, workerItemsInterval, _currentUser, ref _settings, threadNumber++);
                this.workItemController.AddWorkItem(requestWorkerItem, true);
                requestWorkerItem.Start(true);

                // Every DataPower's connector is kept so Stop() reaches every listener.
                this.snmpConnectors.Add(new SnmpConnector(dataPowerSnmp, ref serviceSettings));
            }

            // Work items start only after all of them have been created, because one may depend on
            // another.
            this.workItemController.StartAll(); // Start the Work Items after creating them, in case something depends on them
        }

        /// <summary>
        ///     Will refresh the <paramref name="settingsModel"/> to the latest version so
        /// that the new and changed options can be used by the service (versions are NOT backwards compatible).
        /// </summary>
        /// <param name="settingsModel">The settings model to refresh.</param>
        /// <returns>A refreshed settings model, max version.</returns>
        public static SettingsModel RefreshToLatestVersion(SettingsModel settingsModel)
        {
            // The version steps run in order and each sets the version the next one checks, so a
            // "1.0" file moves through 1.1 and 1.2 to 1.3 in a single call.
            if (Strings.Compare(settingsModel.Version, "1.0", true))
            {
                settingsModel.Version = "1.1";
            }

            if (Strings.Compare(settingsModel.Version, "1.1", true))
            {
                settingsModel.Version = "1.2";
            }

            if (Strings.Compare(settingsModel.Version, "1.2", true))
            {
                // Files upgraded from 1.2 or earlier get a 90 day notification retention; a file
                // already at 1.3 keeps its own value.
                settingsModel.Version = "1.3";

                // Set some defaults
                settingsModel.DaysToKeepNotifications = 90;
            }

            // Defaults below apply on every load whatever the version, so settings written before
            // a field existed still get a usable value instead of null.
            if (settingsModel.DataPowerSnmps == null)
            {
                settingsModel.DataPowerSnmps = new List<DataPowerSnmp>();
            }
            foreach (DataPowerSnmp dataPowerSnmp in settingsModel.DataPowerSnmps)
            {
                // A trap port of 0 means none was set; it falls back to 162, so two entries left
                // unset end up on the same port and fail the duplicate check in the constructor.
                if (dataPowerSnmp.TrapPort == 0)
                {
                    dataPowerSnmp.TrapPort = 162;
                }

                // Health checks
                if (dataPowerSnmp.HealthCheck == null)
                {
                    dataPowerSnmp.HealthCheck = new DataPowerHealthCheck();
                }
                if (dataPowerSnmp.HealthCheck.FreeMemory == null)
                {
                    // Warn when free memory drops below 10 percent and raise an error below 5
                    // percent.
                    dataPowerSnmp.HealthCheck.FreeMemory = new FreeLimit { EvaluationType = FreeEvaluationType.Percent, WarningLimit = 10, ErrorLimit = 5 };
                }
                if (dataPowerSnmp.HealthCheck.SystemUsageLimit == null)
                {
                    // Usage rules rise toward the limit, so the warning (80) sits below the error
                    // (90), the reverse of the free limits.
                    dataPowerSnmp.HealthCheck.SystemUsageLimit = new Limit { ErrorLimit = 90, WarningLimit = 80 };
                }
                if (dataPowerSnmp.HealthCheck.FreeSpaceEncrypted == null)
                {
                    dataPowerSnmp.HealthCheck.FreeSpaceEncrypted = new FreeLimit { EvaluationType = FreeEvaluationType.Percent, ErrorLimit = 5, WarningLimit = 10 };
                }
                if (dataPowerSnmp.HealthCheck.FreeSpaceInternal == null)
                {
                    dataPowerSnmp.HealthCheck.FreeSpaceInternal = new FreeLimit { EvaluationType = FreeEvaluationType.Percent, ErrorLimit = 5, WarningLimit = 10 };
                }
                if (dataPowerSnmp.HealthCheck.FreeSpaceTemporary == null)
                {
                    dataPowerSnmp.HealthCheck.FreeSpaceTemporary = new FreeLimit { EvaluationType = FreeEvaluationType.Percent, ErrorLimit = 5, WarningLimit = 10 };
                }

                // Service
                if (dataPowerSnmp.Service == null)
                {
                    dataPowerSnmp.Service = new DataPowerServiceRule();
                }

                // Notification rules
                if (dataPowerSnmp.NotificationRules == null)
                {
                    dataPowerSnmp.NotificationRules = new List<DataPowerNotificationRule>();
                }

                // Specific servies
                if (dataPowerSnmp.SpecificServices == null)
                {
                    dataPowerSnmp.SpecificServices = new List<DataPowerServiceRuleSpecific>();
                }
            }

            return settingsModel;
        }

        /// <summary>
        /// Executes a EXE with a parameter.
        /// </summary>
        /// <param name="pathToFile">The file path to the EXE to execute.</param>
        /// <returns>A string that represents all the text that was returned by the executable file.</returns>
        public static string ExecuteExe(string pathToFile)
        {
            const string exeParam = "/autoupdate=true";
            // Only used for the trace and the returned text; the process itself gets just the
            // parameter.
            string args = $"\"{pathToFile}\" {exeParam}";
            Trace.WriteLine(args);
            // The returned text starts with the command line, so the caller can see what was run.
            string output = args + Environment.NewLine;

            // Run the process that will overwrite the current files
            using (Process process = new Process())
            {
                process.StartInfo.FileName = pathToFile;
                process.StartInfo.Arguments = exeParam;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                // Streams can only be redirected when shell execute is off.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.EnableRaisingEvents = true;
                process.Start();

                // Allow for 500 milliseconds for the EXE to get ready to send back output
                System.Threading.Thread.Sleep(500);
                // Stderr is read on its own task while stdout is read here, so a process that
                // fills the stderr pipe first does not block; stderr still follows stdout.
                System.Threading.Tasks.Task<string> errorTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    string error = string.Empty;
                    while (!process.StandardError.EndOfStream)
                    {
                        error += process.StandardError.ReadLine() + Environment.NewLine;
                    }
                    return error;
                });
                while (!process.StandardOutput.EndOfStream)
                {
                    output += process.StandardOutput.ReadLine() + Environment.NewLine;
                }
                output += errorTask.Result;

                process.WaitForExit();

                // WaitForExit() with no timeout returns only after exit, so the exit code is
                // always added here.
                if (process.HasExited)
                {
                    output += $"Exit code: {process.ExitCode}";
                }
            }

            return output;
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        public void Stop()
        {
            foreach (SnmpConnector snmpConnector in this.snmpConnectors)
            {
                snmpConnector.Stop();
            }

            // Clearing the host keeps OnStop() from closing it a second time.
            if (this._webServiceHost != null)
            {
                this._webServiceHost.Close();
                this._webServiceHost = null; // Set to null, so that it won't try to close it when OnStop() is ran
            }

            // Work items stop last, after the listener and the web host have shut down.
            this.workItemController.StopAll();
        }
    }
}
