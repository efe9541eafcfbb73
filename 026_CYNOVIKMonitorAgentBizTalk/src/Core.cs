/*
 * Starts a BizTalk monitoring agent service and keeps its saved settings in step with the current
 * settings format. The constructor runs its steps in a fixed order: an optional database installer
 * check, BizTalk assembly and database version checks, environment and settings file checks, then
 * one shared SourceManager that is handed to a WCF API host and to a set of timed work items
 * before all of them are started. Stop undoes this by closing the web host and then stopping the
 * work items. RefreshToLatestVersion steps an older settings model up through each format version
 * and fills in any missing health check thresholds with defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using CYNOVIK.MonitorAgent.BizTalk.Connectors;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.WorkerItems;
using VALRITO.Libraries.Service.Core;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.DynamicValues;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.MonitorAgents;
using System.ServiceProcess;
namespace CYNOVIK.MonitorAgent.BizTalk
{ 
   /// <summary>
   /// Service core that wires the shared source manager into the web API and the periodic work
   /// items that are started by the constructor.
   /// </summary>
   public class Core : MonitorAgentWorkItemControllerServiceCore
    {
        /// <summary>
        /// Created once in the constructor and passed by reference to the API and to every work
        /// item except the database cleanup item.
        /// </summary>
        private SourceManager _sourceManager;

        /// <summary>
        /// Every step runs inside the constructor, so an exception from VerifyBizTalkVersion (the
        /// ExplorerOM assembly failing to load) stops the service from being built at all.
        /// </summary>
        public Core(ref IServiceSettings settings)
            : base(typeof(Core), ref settings)
        {
            //Monitor Agent database
            if (((Models.ExtendedServiceSettings)_settings).UseMonitorAgentDatabase)
            {
                // A failure here is only logged, so the agent still starts when the database
                // installer is missing or fails.
                try
                {
                    Log("Check database");
                    var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // The installer is expected next to this assembly, and its combined console
                    // output and exit code are written to the log.
                    var output = ExecuteExe(Path.Combine(directory, "IM.Installer.MonitorAgent.BizTalkDatabase.exe"));
                    Log(output);
                }
                catch (Exception exception)
                {
                    LogError("Could not check or update the Monitor Agent database", exception);
                }
            }

            Log("Init");

            //Version
            VerifyBizTalkVersion();

            //Target Framework, Environment
            VerifyEnvironment();

            //Verify/Load Cache
            VerifyIfSettingsFileExists("SettingsFile");

            //Source Manager
            _sourceManager = new SourceManager(ref _settings, ref workItemController);
            // Init runs before the API and work items are built, because they all receive this
            // same instance.
            _sourceManager.Init();

            //WCF Task, Server configuration            
            var serviceApi = new ServiceApi(ref _sourceManager, _version, ref _apiConnection, _currentUser, ref _settings);
            
            // The API is hosted before any work item is added, so requests can arrive before the
            // first collection cycle has run.
            StartWebServiceHost(typeof(ServiceApi), serviceApi);

            //Metrics Insert Task
            var baseWorkItem = new BizTalkBaseWorkItem(ref _sourceManager, VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(15), _currentUser, ref _settings);
            // The intervals below are 15 s for the base and host items, 300 s for the health
            // check, 10 s for performance counters and 20 s for metrics and database cleanup.
            workItemController.AddWorkItem(baseWorkItem);

            var hostWorkItem = new BizTalkHostWorkItem(ref _sourceManager, VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(15), _currentUser, ref _settings);
            workItemController.AddWorkItem(hostWorkItem);
            
            var healthCheckWorkItem = new BizTalkHealthCheckWorkItem(ref _sourceManager, VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(300), _currentUser, ref _settings);
            workItemController.AddWorkItem(healthCheckWorkItem);
                        
            //Performance Counters Task
            var performanceCountersWorkerItem = new BizTalkPerformanceCountersWorkerItem(ref _sourceManager, VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(10), _currentUser, ref _settings, _sourceManager._performanceCountersMetrics);
            // This item also gets the source manager's performance counter metrics collection,
            // which makes it share that state with the source manager.
            workItemController.AddWorkItem(performanceCountersWorkerItem);

            //Get Counters Task          
            var metricWorkItem = new MetricsWorkerItem(ref _sourceManager, VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(20), _currentUser, ref _settings);
            workItemController.AddWorkItem(metricWorkItem);

            var databaseCleanupWorkItem = new DatabaseCleanupWorkerItem(VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(20), _currentUser, ref _settings);
            workItemController.AddWorkItem(databaseCleanupWorkItem);

            // Nothing runs until this call, so every work item has to be added before it.
            workItemController.StartAll();
        }

        /// <summary>
        /// Runs the given executable with "/autoupdate=true" and returns one text: the quoted
        /// command line, then each standard output line, then each standard error line, then "Exit
        /// code: N".
        /// </summary>
        public static string ExecuteExe(string pathToFile)
        {
            var arguments = "/autoupdate=true";
            var commandLine = string.Format("\"{0}\" {1}", pathToFile, arguments);
            var output = commandLine + Environment.NewLine;

            using (var process = new Process())
            {
                process.StartInfo.FileName = pathToFile;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                // UseShellExecute must be false for the output and error streams to be redirected.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.EnableRaisingEvents = true;
                process.Start();

                var error = string.Empty;
                // Reading standard error on a separate thread lets the child keep writing to it
                // while this thread waits on standard output, so neither pipe can fill and stall
                // the child.
                var errorThread = new Thread(() =>
                {
                    while (!process.StandardError.EndOfStream)
                    {
                        error = error + process.StandardError.ReadLine() + Environment.NewLine;
                    }
                });
                errorThread.Start();

                // Waits half a second after starting the error reader before standard output is
                // read.
                Thread.Sleep(500);

                // Standard error is read on its own thread while standard output is read here. Both
                // streams are redirected, so the call blocks until the child closes its output.
                while (!process.StandardOutput.EndOfStream)
                {
                    output = output + process.StandardOutput.ReadLine() + Environment.NewLine;
                }

                // The error text is appended only after the reader finishes, so every error line
                // comes after every output line in the result, however they were interleaved.
                errorThread.Join();
                output = output + error;

                // By this point both streams have reached end of stream, so this waits only for
                // the process itself to end.
                process.WaitForExit();

                // After WaitForExit returns this is true, so the exit code is appended with no
                // trailing newline, giving for example "...last line\r\nExit code: 0".
                if (process.HasExited)
                {
                    output += string.Format("Exit code: {0}", process.ExitCode);
                }
            }

            return output;
        }
       
        /// <summary>
        /// The ExplorerOM version is required and is rethrown on failure, while the Operations,
        /// Pipeline and Scheduler versions are only logged.
        /// </summary>
        public void VerifyBizTalkVersion()
        {
            Version versionExplorerOM;

            try
            {
                versionExplorerOM = GetBizTalkExplorerOMVersion();
            }
            catch
            {
                LogError("Could not load Microsoft.BizTalk.ExplorerOM.dll, make sure that the BizTalk console is installed on the server!");
                // Rethrowing here keeps the later comparison from running without a known
                // ExplorerOM version.
                throw;
            }

            Version versionDatabase;

            try
            {
                var version = GetBizTalkOperationsVersion();
                LogInformation(string.Format("Microsoft.BizTalk.Operations file version : {0}", version));
            }
            catch
            {
                LogWarning("Could not load Microsoft.BizTalk.Operations.dll");
            }

            try
            {
                var version = GetBizTalkPipelineVersion();
                LogInformation(string.Format("Microsoft.BizTalk.Pipeline file version : {0}", version));
            }
            catch
            {
                LogWarning("Could not load Microsoft.BizTalk.Pipeline.dll");
            }

            try
            {
                var version = GetBizTalkSchedulerVersion();
                LogInformation(string.Format("Microsoft.BizTalk.Scheduler file version : {0}", version));
            }
            catch
            {
                LogWarning("Could not load Microsoft.BizTalk.Scheduler.dll");
            }

            try
            {
                // An empty application map is passed only because the connector's constructor
                // needs one in order to query the version.
                var applications = new System.Collections.Generic.Dictionary<int, CYNOVIK.Libraries.Contracts.DataContracts.Application>();
                var connector = new SQLConnector(ref _settings, ref applications);
                versionDatabase = connector.BizTalkVersion();
                LogInformation(string.Format("BizTalk database file version : {0}", versionDatabase));
            }
            catch
            {
                versionDatabase = new Version(0, 0, 0, 0);
                LogWarning("Could not load BizTalk database version");
            }

            if (versionExplorerOM != versionDatabase)
            {
                LogError(string.Format("BizTalk database version ({0}) is not same as Microsoft.BizTalk.ExplorerOM version  ({1})", versionDatabase, versionExplorerOM));

                try
                {
                    // Logs where the loaded ExplorerOM assembly came from to help with a mismatch,
                    // and any failure to do so is ignored.
                    GetBizTalkExplorerOMVersionInfo();
                }
                catch
                {
                }
            }

        }            
        
        private void GetBizTalkExplorerOMVersionInfo()
        {
            var assembly = Assembly.GetAssembly(typeof(Microsoft.BizTalk.ExplorerOM.BtsAssembly));
            LogInformation(string.Format("Microsoft.BizTalk.ExplorerOM loaded : {0}", assembly.CodeBase));
        }

        /// <summary>
        /// Reads the file version attribute of the ExplorerOM assembly. Index 0 throws if the
        /// attribute is missing, and the Version constructor throws if the string cannot be parsed;
        /// either exception reaches the rethrowing catch in VerifyBizTalkVersion.
        /// </summary>
        private Version GetBizTalkExplorerOMVersion()
        {                        
            Assembly assembly = Assembly.GetAssembly(typeof(Microsoft.BizTalk.ExplorerOM.BtsAssembly));

            var fileVersionAttribute = (AssemblyFileVersionAttribute)assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true)[0];
            var productAttribute = (AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), true)[0];
            LogInformation(string.Format("Microsoft.BizTalk.ExplorerOM file version : {0}, product : {1}", fileVersionAttribute.Version, productAttribute.Product));
            
            return new Version(fileVersionAttribute.Version);
        }

        /// <summary>
        /// These three helpers return the raw file version string without parsing it, and they fail
        /// in the same way when the attribute is missing.
        /// </summary>
        private static string GetBizTalkSchedulerVersion()
        {
            Assembly assembly = Assembly.GetAssembly(typeof(Microsoft.BizTalk.Scheduler.EmptySchedule));
            var fileVersionAttribute = (AssemblyFileVersionAttribute)assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true)[0];
            return fileVersionAttribute.Version;
        }

        private static string GetBizTalkPipelineVersion()
        {
            Assembly assembly = Assembly.GetAssembly(typeof(Microsoft.BizTalk.PipelineOM.PipelineManager));
            var fileVersionAttribute = (AssemblyFileVersionAttribute)assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true)[0];
            return fileVersionAttribute.Version;
        }

        private static string GetBizTalkOperationsVersion()
        {
            Assembly assembly = Assembly.GetAssembly(typeof(Microsoft.BizTalk.Operations.BizTalkOperations));
            var fileVersionAttribute = (AssemblyFileVersionAttribute)assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true)[0];
            return fileVersionAttribute.Version;
        }

        public void Stop()
        {
            // The host is closed before the work items stop, and setting the field to null means a
            // second Stop call skips Close.
            if (_webServiceHost != null)
            {
                _webServiceHost.Close();
                _webServiceHost = null;
            }

            workItemController.StopAll();
        }

        /// <summary>
        /// Changes the given model in place and returns that same instance. The version checks run
        /// in sequence, so one call carries an old model through every step: "1.1" becomes "1.2",
        /// "1.3", "1.4" and then "1.5", with PipelineWarnForFullMissingTracking set to false at the
        /// last step.
        /// </summary>
        public static Models.SettingsModel RefreshToLatestVersion(Models.SettingsModel settingsModel)
        {
            if (VALRITO.Libraries.Common.Generic.Strings.Compare(settingsModel.Version, "1.0", true) 
                || VALRITO.Libraries.Common.Generic.Strings.Compare(settingsModel.Version, "1.1", true))
            {
                settingsModel.Version = "1.2";
            }

            if (VALRITO.Libraries.Common.Generic.Strings.Compare(settingsModel.Version, "1.2", true))
            {
                settingsModel.Version = "1.3";
            }

            if (VALRITO.Libraries.Common.Generic.Strings.Compare(settingsModel.Version, "1.3", true))
            {
                settingsModel.Version = "1.4";
            }

            if (VALRITO.Libraries.Common.Generic.Strings.Compare(settingsModel.Version, "1.3", true))
            {
                settingsModel.Version = "1.4";
                settingsModel.PipelineWarnForMissingTracking = true;
            }

            if (VALRITO.Libraries.Common.Generic.Strings.Compare(settingsModel.Version, "1.4", true))
            {
                settingsModel.Version = "1.5";
                settingsModel.PipelineWarnForFullMissingTracking = false;
            }

            #region Health Check Configuration

            // The visibility flags are turned on only for models that have no health check section
            // at all, so values already set in models that have the section are kept.
            if (settingsModel.HealthCheckConfiguration == null)
            {
                settingsModel.SuspendedMessagesBodyVisibility = true;
                settingsModel.SuspendedMessagesContextVisibility = true;
                settingsModel.HealthCheckConfiguration = new Models.Settings.HealthCheckConfiguration();
            }

            // Each threshold block below fills only what is missing, so values the user already
            // set are never overwritten; for these three counts, warning and error both default to
            // 0.
            if (settingsModel.HealthCheckConfiguration.OrphanedInstances == null)
            {
                settingsModel.HealthCheckConfiguration.OrphanedInstances = new Models.Settings.Base.CountThreshold
                {
                    WarningThreshold = 0,
                    ErrorThreshold = 0
                };
            }

            if (settingsModel.HealthCheckConfiguration.MessagesWithNegativeRefCount == null)
            {
                settingsModel.HealthCheckConfiguration.MessagesWithNegativeRefCount = new Models.Settings.Base.CountThreshold
                {
                    WarningThreshold = 0,
                    ErrorThreshold =  0
                };
            }

            if (settingsModel.HealthCheckConfiguration.MessagesWithoutRefCount == null)
            {
                settingsModel.HealthCheckConfiguration.MessagesWithoutRefCount = new Models.Settings.Base.CountThreshold
                {
                    WarningThreshold = 0,
                    ErrorThreshold = 0
                };
            }

            if (settingsModel.HealthCheckConfiguration.ThrottlingLimit == null)
            {
                settingsModel.HealthCheckConfiguration.ThrottlingLimit = new Models.Settings.Base.WarningCountThreshold
                {
                    WarningThreshold = 15
                };
            }                       

            // Defaults to a warning at 1000 active instances and an error at 2000.
            if (settingsModel.ActiveInstancesThreshold == null)
            {
                settingsModel.ActiveInstancesThreshold = new Models.Settings.ActiveInstancesThreshold
                {
                    WarningThreshold = 1000,
                    ErrorThreshold = 2000
                };
            }

            if (settingsModel.SuspendedInstancesThreshold == null)
            {
                // Count thresholds are 0 by default, with a warning time span of 8 hours and an
                // error time span of 1 day.
                settingsModel.SuspendedInstancesThreshold = new Models.Settings.SuspendedInstancesThreshold
                {
                    WarningThreshold = 0,
                    ErrorThreshold = 0,
                    ErrorTimeSpan = new TimeSpan(1, 0, 0, 0),
                    WarningTimeSpan = new TimeSpan(8, 0, 0),
                };
            }

            if (settingsModel.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold == null)
            {
                settingsModel.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold = new System.Collections.Generic.List<Models.Settings.SpecificSuspendedInstancesThreshold>();
            }

            // Gives each per-entry threshold a non-null service list, so later code can iterate
            // over it without null checks.
            foreach (var SpecificSuspendedInstancesThreshold in settingsModel.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold)
            {
                if (SpecificSuspendedInstancesThreshold.SpecificServicesThreshold == null)
                {
                    SpecificSuspendedInstancesThreshold.SpecificServicesThreshold = new System.Collections.Generic.List<Models.Settings.SpecificSuspendedInstancesByServiceThreshold>();
                }                
            }

            #endregion

            return settingsModel;
        }
    }
}
