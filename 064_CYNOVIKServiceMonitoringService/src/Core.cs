using System;
using System.Configuration;
using System.Diagnostics;
using CYNOVIK.Libraries.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Utils;
using CYNOVIK.Service.MonitoringService.Models;
using CYNOVIK.Service.MonitoringService.WorkItems;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Core;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Models.Generic.Artifacts.Extentions;
using VALRITO.Models.Generic.Artifacts;
using VALRITO.Libraries.Api;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.Service.MonitoringService
{
    // Service specifications for Windows Service
    public class Core : IMWorkItemControllerServiceCore
    {
        // Update interval for MonitorView process
        private int checkForChangesInterval = 30000;
        // Update interval for Plugin process
        private int checkForPluginChangesInterval = 120000;
        // 4 Hour interval
        private int checkForSourceConfigurationBackupInterval = 1000 * 60 * 60 * 4;

        /// <summary>
        /// Builds the service: reads intervals, publishes this service's endpoint and a fresh API
        /// key into the product artifacts parameter, starts the worker items and then opens the web
        /// host. Any failure is logged and rethrown, so the service does not start
        /// half-initialized.
        /// </summary>
        public Core(ref IServiceSettings settings)
            : base(typeof(Core), ref settings)
        {
            try
            {
                this.LogDebug("Init");

                double cleanUpTimerInterval;
                // Runs first so an invalid clean-up interval aborts start-up before any key is
                // regenerated or any worker is started.
                this.GetIntervals(out cleanUpTimerInterval);

                // End point addresses.
                var productArtifactsPathSysParam = systemParameterManager.GetByKey(SystemParameterKeys.ProductArtifactsPath);

                // The artifact is read from and written back into the same JSON string, so other
                // artifacts stored in that parameter are kept.
                var monitoringServiceArtifact = ArtifactExtention.GetArtifactFromJsonString(productArtifactsPathSysParam.Value, CYNOVIK.Libraries.Model.Core.ArtifactTypes.MonitoringService);
                monitoringServiceArtifact.Uri = this.GetEndPointAddressByName("MonitoringServiceEndPoint");

                _apiConnection = new ApiConnection(monitoringServiceArtifact);
                // A new key is generated on every start; clients holding the previous key must
                // read it again from the saved parameter.
                _apiConnection.GenerateNewXApiKey();

                monitoringServiceArtifact.XApiKey = _apiConnection.XApiKey;

                // The parameter must be saved after the key is set, otherwise the stored artifact
                // would still hold the previous key.
                productArtifactsPathSysParam.Value = productArtifactsPathSysParam.Value.SetArtifactToJsonString(monitoringServiceArtifact);
                systemParameterManager.Save(productArtifactsPathSysParam, VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid());

                // The coordinator's synchronizer dictionary is passed by reference to the API, so
                // manual syncs see the same worker items the coordinator manages.
                var sourceCoordinatorWorkerItem = this.StartWorkerThreads(cleanUpTimerInterval, true);

                // Start web service host
                var serviceApi = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings, this, ref sourceCoordinatorWorkerItem._sourceSynchronizerWorkerItems);
                // Started last so that API requests never arrive before the worker items and their
                // dictionary exist.
                this.StartWebServiceHost(typeof(ServiceApi), serviceApi);
            }
            catch (ConfigurationErrorsException ex)
            {
                this.LogError("Error in constructor ConfigurationErrorsException", ex);
                // Configuration errors skip the Windows event log entry; "throw ex" resets the
                // stack trace to this line.
                throw ex;
            }
            catch (Exception ex)
            {
                this.LogError("Error in constructor Exception", ex);
                // Writes to the Windows event log under the service name so the failure is visible
                // even when log4net is not configured.
                var eventLog = new EventLog { Source = _settings.ServiceName };
                eventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);

                throw ex;
            }
        }

        /// <summary>
        /// Start the worker threads
        /// </summary>
        /// <param name="cleanUpTimerInterval"></param>
        /// <param name="firstStart"></param>
        /// <returns></returns>
        internal SourceCoordinatorWorkerItem StartWorkerThreads(double cleanUpTimerInterval, bool firstStart)
        {
            // Create the worker item that checks for changes in Plugins
            var pluginCheckerWorkerItem = new PluginCheckerWorkerItem(this.checkForPluginChangesInterval, _currentUser, ref _settings);

            // add it to queue and start it
            base.workItemController.AddWorkItem(pluginCheckerWorkerItem, false);
            // Blocks until the plugin checker finishes one run, so the alarm plugins are loaded
            // before the recurrence and sync items that use them start.
            pluginCheckerWorkerItem.Start(true);
            pluginCheckerWorkerItem.CompletedRun.WaitOne();

            // Create the worker item that checks for changes to the configuration for any Monitor Agents
            var sourceCoordinatorWorkerItem = new SourceCoordinatorWorkerItem(this.checkForChangesInterval, _currentUser, ref _settings);

            // Add it to queue and start it
            base.workItemController.AddWorkItem(sourceCoordinatorWorkerItem, true);

            // Create the worker item that checks for changes in Monitor View recurrences
            WorkItem alarmRecurrenceWorkItem = new AlarmRecurrenceWorkItem(5000, _currentUser, ref _settings);
            // Started by StartAll, as every item added here; runs every 5000 ms.
            base.workItemController.AddWorkItem(alarmRecurrenceWorkItem, true);

            // Create the worker item that checks for a timed history clean up
            WorkItem databaseCleanupWorkItem = new DatabaseCleanupWorkItem(cleanUpTimerInterval, _currentUser, ref _settings);
            base.workItemController.AddWorkItem(databaseCleanupWorkItem, true);

            // Create the worker item for taking regularly backups of the feds
            WorkItem sourceConfigurationBackupWorkItem = new SourceConfigurationBackupWorkItem(this.checkForSourceConfigurationBackupInterval, _currentUser, ref _settings);
            // StartAll starts the backup item too (false changes nothing); its first run comes after
            // its interval of 4 hours (1000 * 60 * 60 * 4 = 14,400,000 ms).
            base.workItemController.AddWorkItem(sourceConfigurationBackupWorkItem, false);

            // Create the worker item that helps when Monitoring Agent resets
            WorkItem autoHealingWorkerItem = new AutoHealingWorkerItem(10000, _currentUser, ref _settings, ref sourceCoordinatorWorkerItem._sourceSynchronizerWorkerItems);
            // Shares the coordinator's synchronizer dictionary by reference so it sees the same
            // per-agent worker items.
            base.workItemController.AddWorkItem(autoHealingWorkerItem, true);

            // Also called when leaving maintenance mode after RemoveAll, so every item above is
            // recreated rather than reused.
            base.workItemController.StartAll();

            // Store for all worker items
            ((ExtendedServiceSettings)_settings).WorkItemController = this.workItemController;

            // Returned so callers can reach its synchronizer dictionary; leaving maintenance mode
            // replaces the API's reference with this new one.
            return sourceCoordinatorWorkerItem;
        }

        /// <summary>
        /// Stop method - stop all WorkItems
        /// </summary>
        public void Stop()
        {
            // Closes the host first so no API call can trigger work while the worker items are
            // being stopped.
            if (_webServiceHost != null)
            {
                _webServiceHost.Close();
                _webServiceHost = null;
            }

            base.workItemController.StopAll();
        }

        /// <summary>
        /// Gets timer intervals from DB
        /// </summary>
        internal void GetIntervals(out double cleanUpTimerInterval)
        {
            // Get timer interval for Delete Messages
            var cleanUpTimerIntervalSysParam = this.systemParameterManager.GetByKey(SystemParameterKeys.CleanUpTimerInterval);

            // A missing parameter or a non-numeric value stops start-up or the exit from
            // maintenance mode with an ArgumentException; there is no default value.
            if (cleanUpTimerIntervalSysParam == null ||
                !double.TryParse(cleanUpTimerIntervalSysParam.Value, out cleanUpTimerInterval))
            {
                throw new ArgumentException("Delete old monitor events timer interval value is not a valid double.");
            }
        }

    }
}
