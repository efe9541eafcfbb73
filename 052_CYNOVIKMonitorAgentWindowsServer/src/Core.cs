/*
 * Hosts the Windows server monitor agent and keeps its stored settings in step with the running
 * service. The constructor runs in a fixed order. It checks the environment and the settings file,
 * then builds one SourceManager and loads the current server list into it. Next it registers and
 * starts the coordinator work item and the metrics work item, then starts the web API. All of
 * these share that same SourceManager and settings object. Stop shuts the web host before stopping
 * every work item. The static helpers merge an incoming settings model into the live settings and
 * upgrade a stored model step by step to the newest format.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.WorkerItems;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Configuration;

namespace CYNOVIK.MonitorAgent.WindowsServer
{
    public class Core : Libraries.MonitorAgents.MonitorAgentWorkItemControllerServiceCore
    {
        /// <summary>
        /// Created once in the constructor and passed by reference to both work items and to
        /// ServiceApi, so they all read the same server lists and source.
        /// </summary>
        private SourceManager _sourceManager;
        public Core(ref IServiceSettings settings)
            : base(typeof(CYNOVIK.MonitorAgent.WindowsServer.Core), ref settings)
        {

            LogInformation("Init");

            VerifyEnvironment();

            // The settings file must be present before SourceManager is built, because
            // SourceManager.Init reads the server list from the settings.
            VerifyIfSettingsFileExists("SettingsFile");

            _sourceManager = new SourceManager(ref _settings);
            // Init runs the first change check, which fills the list of new servers before any
            // worker starts.
            _sourceManager.Init();

            WindowsServerCoordinatorWorkerItem windowsServerCoordinatorWorkerItem = new WindowsServerCoordinatorWorkerItem(ref _sourceManager, 60000, _currentUser, ref _settings);
            workItemController.AddWorkItem(windowsServerCoordinatorWorkerItem, true);
            // The coordinator is created with an interval of 60000 and started with true. The
            // metrics worker below uses 20000 and false. The coordinator instance is also handed
            // to ServiceApi.
            windowsServerCoordinatorWorkerItem.Start(true);

            MetricsWorkerItem metricsWorkerItem = new MetricsWorkerItem(ref _sourceManager, 20000, _currentUser, ref _settings);
            workItemController.AddWorkItem(metricsWorkerItem, true);
            metricsWorkerItem.Start(false);

            // The API is created last, after the work items are registered. It takes the
            // coordinator so calls coming in over the web can reach it.
            ServiceApi api = new ServiceApi(ref _sourceManager, _version, ref _apiConnection, _currentUser, ref _settings, ref windowsServerCoordinatorWorkerItem);
            StartWebServiceHost(typeof(ServiceApi), api);
        }

        public void Stop()
        {
            // The host is closed and set to null first, so no new API calls arrive while the work
            // items stop. The null check lets Stop be called more than once.
            if (_webServiceHost != null)
            {
                _webServiceHost.Close();
                _webServiceHost = null;
            }

            workItemController.StopAll();
        }

        /// <summary>
        /// Merges a settings model into the live settings, matching servers with
        /// INameAdress_Comparer. Servers in the settings that the model lacks are dropped. Matches
        /// are updated in place, so fields that are not copied, such as ApplicationId and metrics,
        /// stay on the existing object. Unmatched model servers are added as they are. Example:
        /// live A,B with model B',C gives B (holding B' values),C. A null model list clears all
        /// servers.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref ExtendedServiceSettings settings, SettingsModel settingsModel)
        {
            settings.EnableDebugOutput = settingsModel.Debug;
            // The cache time is fixed at 10 and is not taken from the model.
            settings.DefaultCacheTime = 10;
            settings.Environment = settingsModel.Environment;
            settings.CultureInfo = settingsModel.CultureInfo;

            INameAdress_Comparer webServiceComparer = new INameAdress_Comparer();
            if (settingsModel.WindowsServers != null)
            {
                // Filtering first means the lookup loop below only sees servers that stay.
                // SingleOrDefault throws if two remaining live entries compare equal to the same
                // model server.
                settings.WindowsServers = settings.WindowsServers.Where(s => (settingsModel.WindowsServers.Contains(s, webServiceComparer))).ToList();
                foreach (WindowsServerObject windowsServer in settingsModel.WindowsServers)
                {
                    WindowsServerObject windowsServerInSettings = settings.WindowsServers.SingleOrDefault(ws => webServiceComparer.Equals(ws, windowsServer));
                    if (windowsServerInSettings != null)
                    {
                        windowsServerInSettings.Enabled = windowsServer.Enabled;
                        windowsServerInSettings.Name = windowsServer.Name;
                        windowsServerInSettings.Address = windowsServer.Address;
                        windowsServerInSettings.Description = windowsServer.Description;
                        windowsServerInSettings.FreeDisk = windowsServer.FreeDisk;
                        windowsServerInSettings.FreeDiskSpecifics = windowsServer.FreeDiskSpecifics;
                        windowsServerInSettings.FreeMemory = windowsServer.FreeMemory;
                        windowsServerInSettings.CpuUsageLimitOverall = windowsServer.CpuUsageLimitOverall;
                        windowsServerInSettings.CpuUsageLimitCores = windowsServer.CpuUsageLimitCores;
                        windowsServerInSettings.NetworkUsageLimit = windowsServer.NetworkUsageLimit;
                        windowsServerInSettings.WindowsServicesOptions = windowsServer.WindowsServicesOptions;
                        windowsServerInSettings.WindowsScheduledTaskOptions = windowsServer.WindowsScheduledTaskOptions;
                        windowsServerInSettings.WindowsScheduledTaskSpecifics = windowsServer.WindowsScheduledTaskSpecifics;
                        windowsServerInSettings.WindowsScheduledTaskFilters = windowsServer.WindowsScheduledTaskFilters;
                        windowsServerInSettings.EventLogOptions = windowsServer.EventLogOptions;
                        windowsServerInSettings.PingOptions = windowsServer.PingOptions;
                    }
                    else
                    {
                        settings.WindowsServers.Add(windowsServer);
                    }
                }
            }
            else
            {
                settings.WindowsServers = new System.Collections.Generic.List<WindowsServerObject>();
            }
        }

        /// <summary>
        /// Upgrades a model by version string through a chain of independent if blocks. Each block
        /// raises the version that the next block tests, so one call walks the whole chain: "1.0"
        /// passes every step and ends at "1.8". A version that matches no step, including "1.8",
        /// skips them all but still goes through the null-filling loop.
        /// </summary>
        public static SettingsModel RefreshToLatestVersion(SettingsModel settingsModel)
        {
            if (settingsModel.WindowsServers == null)
            {
                settingsModel.WindowsServers = new System.Collections.Generic.List<WindowsServerObject>();
            }

            // string.Compare returns 0 only on an exact match. A null Version compares unequal and
            // does not throw.
            if (string.Compare(settingsModel.Version, "1.0") == 0)
            {
                settingsModel.Version = "1.1";
                foreach (WindowsServerObject windowsServer in settingsModel.WindowsServers)
                {
                    // For 1.0 models, missing service and scheduled-task options get explicit
                    // values. Later models instead get WindowsServicesOptions.Default() in the
                    // loop further down.
                    if (windowsServer.WindowsServicesOptions == null)
                    {
                        windowsServer.WindowsServicesOptions = new Models.Settings.WindowsServicesOptions
                        {
                            Enabled = true,
                            PollingInterval = 30,
                            IncludeDisabled = true,
                            IncludeManual = true
                        };
                    }
                    if (windowsServer.WindowsScheduledTaskOptions == null)
                    {
                        windowsServer.WindowsScheduledTaskOptions = new Models.Settings.WindowsScheduledTaskOptions
                        {
                            Enabled = true,
                            PollingInterval = 30,
                            IncludeMicrosoftWindows = false,
                            IncludeDisabled = false,
                            ErrorTimeSpan = new System.TimeSpan(26, 0, 0),
                            WarningTimeSpan = new System.TimeSpan(25, 0, 0),
                        };
                    }
                }
            }

            #pragma warning disable 0162
            if (string.Compare(settingsModel.Version, "1.1") == 0)
            {
                settingsModel.Version = "1.2";
            }

            if (string.Compare(settingsModel.Version, "1.2") == 0)
            {
                settingsModel.Version = "1.3";
            }

            if (string.Compare(settingsModel.Version, "1.3") == 0)
            {
                settingsModel.Version = "1.4";
            }

            if (string.Compare(settingsModel.Version, "1.4") == 0)
            {
                settingsModel.Version = "1.5";
            }

            if (string.Compare(settingsModel.Version, "1.5") == 0)
            {
                
                // The 1.5 to 1.6 step reads the raw settings file again. It does this to get each
                // event log's old single "Source" string, which the typed model no longer holds.
                // That string is then wrapped as the one entry of the new Sources list.
                var settingsJson = ReadFromSettingsFile();
                JObject tmpSettings = JObject.Parse(settingsJson);

                int windowsServerIndex = 0;
                var windowsServers = tmpSettings["WindowsServers"];
                if (windowsServers != null)
                {
                    // Positions in the file are matched to positions in settingsModel by index.
                    // This relies on the model being loaded from the same file in the same server
                    // and event-log order.
                    foreach (var windowsServer in windowsServers)
                    {
                        int eventLogsIndex = 0;
                        var eventLogs = windowsServer["EventLogOptions"];
                        if (eventLogs != null)
                        {
                            foreach (var eventLogOption in eventLogs)
                            {
                                var name = (string)eventLogOption["Source"];
                                settingsModel.WindowsServers[windowsServerIndex].EventLogOptions[eventLogsIndex].Sources = new System.Collections.Generic.List<Models.Settings.SourceOptions> { new Models.Settings.SourceOptions { Name = name } };
                                eventLogsIndex++;
                            }
                        }

                        windowsServerIndex++;
                    }
                }
                settingsModel.Version = "1.6";
            }

            if (string.Compare(settingsModel.Version, "1.6") == 0)
            {
                settingsModel.Version = "1.7";
            }
            #pragma warning restore 0162

            // Replaces every null collection or options object with an empty or default one, so
            // later code and the 1.8 step can use them without null checks. It runs for every
            // version, not only during an upgrade.
            foreach (WindowsServerObject windowsServer in settingsModel.WindowsServers)
            {
                if (windowsServer.WindowsServicesOptions == null)
                {
                    windowsServer.WindowsServicesOptions = Models.Settings.WindowsServicesOptions.Default();
                }
                if (windowsServer.WindowsScheduledTaskSpecifics == null)
                {
                    windowsServer.WindowsScheduledTaskSpecifics = new System.Collections.Generic.List<Models.Settings.WindowsScheduledTaskSpecific>();
                }
                foreach (var windowsScheduledTaskSpecific in windowsServer.WindowsScheduledTaskSpecifics)
                {
                    if (windowsScheduledTaskSpecific.ExpectedExitCodes == null)
                    {
                        windowsScheduledTaskSpecific.ExpectedExitCodes = new System.Collections.Generic.List<Models.Settings.ExitCode>();
                    }
                }
                if (windowsServer.WindowsScheduledTaskFilters == null)
                {
                    windowsServer.WindowsScheduledTaskFilters = new System.Collections.Generic.List<Models.Settings.WindowsScheduledTaskFilter>();
                }

                if (windowsServer.EventLogOptions == null)
                {
                    windowsServer.EventLogOptions = new System.Collections.Generic.List<Models.Settings.EventLogOptions>();
                }
                foreach (var eventLogOption in windowsServer.EventLogOptions)
                {
                    if (eventLogOption.Sources == null)
                    {
                        eventLogOption.Sources = new System.Collections.Generic.List<Models.Settings.SourceOptions>();
                    }
                }

                if (windowsServer.PingOptions == null)
                {
                    windowsServer.PingOptions = new System.Collections.Generic.List<Models.Settings.PingOptions>();
                }
            }

            #pragma warning disable 0162
            // This step comes after the null-filling loop, so WindowsServicesOptions is already
            // set here. The step turns every server on.
            if (string.Compare(settingsModel.Version, "1.7") == 0)
            {
                settingsModel.Version = "1.8";

                foreach (WindowsServerObject windowsServer in settingsModel.WindowsServers)
                {
                    windowsServer.Enabled = true;
                    if (windowsServer.WindowsServicesOptions.WindowsServiceFilters == null)
                    {
                        windowsServer.WindowsServicesOptions.WindowsServiceFilters = new System.Collections.Generic.List<Models.Settings.WindowsServiceFilter>();
                    }
                }
            }
            #pragma warning restore 0162

            return settingsModel;
        }

        /// <summary>
        /// Reads the whole file whose path is in the "SettingsFile" app setting, resolved against
        /// the working directory if it is relative. A missing key or file throws to the caller.
        /// </summary>
        protected static string ReadFromSettingsFile()
        {
            string json;
            using (StreamReader r = new StreamReader(ConfigurationManager.AppSettings["SettingsFile"].ToString()))
            {
                json = r.ReadToEnd();
                r.Close();
            }
            return json;
        }
    }
}
