/*
 * Runs a database installer found next to the running assembly, logs its output, then checks the
 * environment and settings file and builds one SourceManager that the rest of the service shares.
 * The constructor then registers two periodic work items with the controller, a cleanup item every
 * 3600 seconds and a request coordinator every 300 seconds, and hosts a ServiceApi that also gets
 * the coordinator. Stop tears down the web host and every registered work item. The static helpers
 * upgrade a stored SettingsModel version by version and merge its connection list into the live
 * service settings.
 */
using System;
using VALRITO.Libraries.Service.Core;
using CYNOVIK.Libraries.MonitorAgents;
using CYNOVIK.MonitorAgent.DynamicsCRM.WorkerItems;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using System.Linq;
using VALRITO.Models.Generic.Diagnostics;
using System.ServiceModel;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Libraries.Common.Time;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    public class Core : MonitorAgentWorkItemControllerServiceCore
    {
        #region Variables
        
        /// <summary>
        /// Built once in the constructor and passed by ref to both work items and the ServiceApi,
        /// so all of them work against the same instance.
        /// </summary>
        private SourceManager _sourceManager;
        #endregion

        #region Public Functions

        public Core(ref IServiceSettings settings)
            : base(typeof(Core), ref settings)
        {

            Double databaseCleanupIntervalMs;
            Double requestCoordinatorIntervalMs;
            DatabaseCleanupWorkItem databaseCleanupWorkItem;
            RequestCoordinatorWorkerItem requestCoordinatorWorkerItem;

            #region Database update

            try
            {
                Log("Check database", LogLevel.Information);

                String pathToInstallDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The installer is run with the same directory as this assembly; ExecuteExe waits
                // for it to exit, so startup blocks until the database check finishes.
                String output = ExecuteExe(System.IO.Path.Combine(pathToInstallDirectory, "IM.Installer.MonitorAgent.DynamicsCRMDatabase.exe"));

                Log(output, LogLevel.Information);
            }
            catch (Exception ex)
            {
                LogError("Could not check or update the Monitor Agent database", ex);
                // Rethrown so construction fails and none of the later setup, work items or API
                // host, is started against a database that could not be checked.
                throw;
            }

            #endregion

            LogInformation("Init");

            VerifyEnvironment();
            VerifyIfSettingsFileExists("SettingsFile");
            

            _sourceManager = new SourceManager(ref _settings);

            // Init runs before any work item or the API is created, since each of them receives
            // this manager.
            _sourceManager.Init();

            // This is a process-wide setting, so every ServicePointManager connection opened after
            // this line uses TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // 300 seconds is five minutes between coordinator runs; the cleanup interval below is
            // 3600 seconds, one hour.
            requestCoordinatorIntervalMs = TimeHelper.SecondsToMilliseconds(300);
            databaseCleanupIntervalMs = TimeHelper.SecondsToMilliseconds(3600);

            // Setup the worker thread
            databaseCleanupWorkItem = new DatabaseCleanupWorkItem(ref _sourceManager, 
                                                                   databaseCleanupIntervalMs, 
                                                                   _currentUser, 
                                                                   ref _settings);

            workItemController.AddWorkItem(databaseCleanupWorkItem, true);
            databaseCleanupWorkItem.Start(false);
            
	        // Setup the worker thread
            requestCoordinatorWorkerItem = new RequestCoordinatorWorkerItem(ref _sourceManager,
                                                                            requestCoordinatorIntervalMs, 
                                                                            _currentUser,
                                                                            ref _settings);

            workItemController.AddWorkItem(requestCoordinatorWorkerItem, true);
            requestCoordinatorWorkerItem.Start(true);

            try
            {
                
                // The coordinator is handed over by ref, so the API works with the same work item
                // the controller already runs.
                ServiceApi serviceApi = new ServiceApi(ref _sourceManager, 
                                                       _version, 
                                                       ref _apiConnection, 
                                                       _currentUser, 
                                                       ref _settings,
                                                       ref requestCoordinatorWorkerItem);

                StartWebServiceHost(typeof(ServiceApi), serviceApi);
            }
            catch (Exception ex)
            {
                LogError("Could not start the service api", ex);

                // The exception is not rethrown: the object is still constructed, but with no API
                // host and with both work items stopped.
                Stop();
            }
        }

        public void Stop()
        {
            if (_webServiceHost != null)
            {                
                // Close is only called from a state other than Faulted, Closed or Closing; the
                // field is cleared in every case, so a second Stop skips the host and only stops
                // the work items again.
                if (_webServiceHost.State != CommunicationState.Faulted && _webServiceHost.State != CommunicationState.Closed && _webServiceHost.State != CommunicationState.Closing)
                {
                    _webServiceHost.Close();
                }
                _webServiceHost = null;
            }

            workItemController.StopAll();
        }

        /// <summary>
        /// Each version block checks the value written by the block before it, so a 1.0 model
        /// passes through every step and leaves as 1.4 in one call, while a 1.3 model only gets the
        /// last step. The null check on the connection list sits outside the 1.0 test, so the loops
        /// below always have a list to iterate.
        /// </summary>
        public static SettingsModel RefreashToLatestVersion(SettingsModel settingsModel)
        {
            #region BackCompatibility for 1.0

            if (String.Compare(settingsModel.Version, "1.0") == 0)
            {
                settingsModel.Version = "1.1";
            }

            if (settingsModel.DynamicCRMOnlines == null)
            {
                settingsModel.DynamicCRMOnlines = new System.Collections.Generic.List<DynamicsCRMObject>();
            }
            
            #endregion

            #region BackCompatibility for 1.1

            if (String.Compare(settingsModel.Version, "1.1") == 0)
            {
                settingsModel.Version = "1.2";

                String regexPattern = @"(http[s]{0,1}:\/\/[a-z0-9\.]{0,}dynamics.com)";

                foreach (DynamicsCRMObject dynamicsCRMObject in settingsModel.DynamicCRMOnlines)
                {
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(dynamicsCRMObject.OrganizationUri, regexPattern))
                    {
                        dynamicsCRMObject.OrganizationUri = m.Value;
                    }
                }
            }

            #endregion

            #region BackCompatibility for 1.2
            if (String.Compare(settingsModel.Version, "1.2") == 0)
            {
                settingsModel.Version = "1.3";

                foreach (DynamicsCRMObject dynamicsCRMObject in settingsModel.DynamicCRMOnlines)
                {
                    // Requires WorkflowOptions to be non-null on every entry; these two flags are
                    // set for every connection migrated from 1.2.
                    dynamicsCRMObject.WorkflowOptions.ErrorFailedWorkflow = true;
                    dynamicsCRMObject.WorkflowOptions.ErrorFailedProcessingStep = false;
                }
            }

            #endregion

            #region BackCompatibility for 1.3

            if (String.Compare(settingsModel.Version, "1.3") == 0)
            {
                settingsModel.Version = "1.4";

                foreach (DynamicsCRMObject dynamicsCRMObject in settingsModel.DynamicCRMOnlines)
                {
                    // Sets a history window of 14 days on each connection.
                    dynamicsCRMObject.InactiveUserOptions.HistoryTimeSpan = new TimeSpan(14,0,0,0);
                }
            }

            #endregion

            // Runs whatever the version, so every connection leaves with non-null specifics lists
            // even if it was already at 1.4.
            foreach (DynamicsCRMObject dynamicsCRMObject in settingsModel.DynamicCRMOnlines)
            {
                if (dynamicsCRMObject.WorkflowSpecifics == null)
                {
                    dynamicsCRMObject.WorkflowSpecifics = new System.Collections.Generic.List<SpecificTime>();
                }

				if (dynamicsCRMObject.ProcessingStepSpecifics == null)
                {
                    dynamicsCRMObject.ProcessingStepSpecifics = new System.Collections.Generic.List<SpecificTime>();
                }

				if (dynamicsCRMObject.InactiveUserSpecifics == null)
                {
                    dynamicsCRMObject.InactiveUserSpecifics = new System.Collections.Generic.List<SpecificUser>();
                }
            }

            return settingsModel;
        }

        /// <summary>
        /// Entries in settings whose comparer match is missing from the model are dropped, matching
        /// entries are updated in place, and the rest of the model entries are appended. A null
        /// model list empties the settings list. settings.DynamicCRMOnlines must be non-null before
        /// the call whenever the model list is set.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref ExtendedServiceSettings settings, SettingsModel settingsModel)
        {
            settings.EnableDebugOutput = settingsModel.Debug;
            settings.Environment = settingsModel.Environment;
            settings.CultureInfo = settingsModel.CultureInfo;
            settings.MonitorAgentConnectionString = settingsModel.MonitorAgentConnectionString;

            DynamicsCRMObjectComparer webServiceComparer = new DynamicsCRMObjectComparer();

            if (settingsModel.DynamicCRMOnlines != null)
            {
                settings.DynamicCRMOnlines = settings.DynamicCRMOnlines.Where(s => settingsModel.DynamicCRMOnlines.Contains(s, webServiceComparer)).ToList();

                foreach (DynamicsCRMObject webService in settingsModel.DynamicCRMOnlines)
                {
                    // SingleOrDefault throws if two existing entries compare equal to the same
                    // model entry.
                    DynamicsCRMObject webServiceA = settings.DynamicCRMOnlines.SingleOrDefault(ws => webServiceComparer.Equals(ws, webService));

                    if (webServiceA != null)
                    {
                        webServiceA.Name = webService.Name;
                        webServiceA.LicenseUsage = webService.LicenseUsage;
                        // Options and list properties are assigned, so for these the live entry
                        // and the model share the same objects from here on.
                        webServiceA.WorkflowOptions = webService.WorkflowOptions;
                        webServiceA.WorkflowSpecifics = webService.WorkflowSpecifics;
                        webServiceA.ProcessingStepSpecifics = webService.ProcessingStepSpecifics;
                        webServiceA.InactiveUserOptions = webService.InactiveUserOptions;
                        webServiceA.InactiveUserSpecifics = webService.InactiveUserSpecifics;
                        webServiceA.OrganizationUri = webService.OrganizationUri;
                        webServiceA.Username = webService.Username;
                        webServiceA.Password = webService.Password;
                    }
                    else
                    {
                        // The model's own instance is added, so later changes to it show up in the
                        // settings.
                        settings.DynamicCRMOnlines.Add(webService);
                    }
                }
            }
            else
            {
                settings.DynamicCRMOnlines = new System.Collections.Generic.List<DynamicsCRMObject>();
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Returns the quoted command line, then all standard output, then all standard error, then
        /// the exit code, each on its own line.
        /// </summary>
        public static String ExecuteExe(String pathToFile)
        {
            String param = "/autoupdate=true";

            String cmd = String.Format("\"{0}\" {1}", pathToFile, param);
            String output = cmd + Environment.NewLine;

            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
            {
                process.StartInfo.FileName = pathToFile;
                process.StartInfo.Arguments = param;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.EnableRaisingEvents = true;
                process.Start();
                System.Threading.Thread.Sleep(500);

                // Standard error is drained on a separate task while this thread reads standard
                // output, so neither redirected pipe can fill up and stall the child process.
                System.Threading.Tasks.Task<String> errorTask = System.Threading.Tasks.Task.Factory.StartNew<String>(() =>
                {
                    String error = String.Empty;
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

                // Result blocks until standard error reaches its end, and its text is appended
                // after all of standard output rather than interleaved with it.
                output += errorTask.Result;

                process.WaitForExit();

                // WaitForExit has already returned here, so the exit code line is added.
                if (process.HasExited)
                {
                    output += String.Format("Exit code: {0}", process.ExitCode);
                }
            }

            return output;
        }
        #endregion
    }
}
