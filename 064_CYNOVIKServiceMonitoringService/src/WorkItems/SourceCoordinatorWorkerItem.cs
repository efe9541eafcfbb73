using VALRITO.Libraries.Common.ProductSecurity;
using VALRITO.Libraries.Common.Time;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Service.MonitoringService.WorkItems
{
    /// <summary>
    /// Monitoring Agent Worker that checks for new Monitoring Agents and removes deleted Monitoring Agents
    /// </summary>
    class SourceCoordinatorWorkerItem : IMWorkItem
    {
        /// <summary>
        /// dictionary of source synchronizers
        /// </summary>
        public Dictionary<int, SourceSynchronizerWorkerItem> _sourceSynchronizerWorkerItems;
        private MonitorAgentManager _sourceManager;
        private IServiceSettings _settings;

        /// <summary>
        /// Monitor Agent Worker
        /// </summary>
        /// <param name="interval">Work Interval</param>
        /// <param name="currentUser">Who should log this work</param>
        /// <param name="settings">Current Settings</param>
        internal SourceCoordinatorWorkerItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = "SourceCoordinatorWorkerItem";
            _sourceManager = new MonitorAgentManager(settings.ConnectionString, currentUser);
            _settings = settings;
            _sourceSynchronizerWorkerItems = new Dictionary<int, SourceSynchronizerWorkerItem>();
        }

        /// <summary>
        /// Syncs Monitoring Agents and new Workers as required.
        /// </summary>
        protected override void Run()
        {
            LogAuditHelper logAuditHelper = new LogAuditHelper("Monitoring Service", "Source Coordinator Worker");
            string message = string.Empty;
            try
            {
                logAuditHelper.StartTimer();

                // Only valid serial keys are allowed.
                if (SerialKeyVerification.KeyIsValid(1, systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value, systemParameterManager.GetByKey(SystemParameterKeys.ProductKey).Value))
                {
                    // get all active sources
                    List<MonitorAgent> sources = _sourceManager.GetAllActive();

                    // cleanup old synchronizers that dosent exist in database, should not happen but good to always clean data
                    foreach (int sourceId in _sourceSynchronizerWorkerItems.Where(f => !sources.Any(s => s.MonitorAgentId == f.Key)).Select(f => f.Key).ToList())
                    {
                        // The worker is stopped, as it stops itself for a deleted agent, before
                        // its dictionary entry is removed.
                        _sourceSynchronizerWorkerItems[sourceId].Stop();
                        _sourceSynchronizerWorkerItems.Remove(sourceId);
                    }

                    // go through all active sources and either sync the polling interval since there already exists a synchronizer or create a new one
                    foreach (MonitorAgent source in sources)
                    {
                        // MonitorAgentId.Value throws if the id is null, aborting the rest of this
                        // run.
                        if (!_sourceSynchronizerWorkerItems.ContainsKey(source.MonitorAgentId.Value))
                        {
                            // Create New Source synchronizer, since we do not have one
                            SourceSynchronizerWorkerItem sourceSynchronizerWorkerItem = new SourceSynchronizerWorkerItem(TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(source.PollingInterval)), CurrentUser, ref _settings, source.MonitorAgentId.Value, source.Name);
                            _sourceSynchronizerWorkerItems.Add(source.MonitorAgentId.Value, sourceSynchronizerWorkerItem);

                            // start the worker
                            workItemController.AddWorkItem(sourceSynchronizerWorkerItem, false); // false is autostart of the created source synchronizer
                            sourceSynchronizerWorkerItem.Start(true);
                        }
                        else
                        {
                            // sync up the polling interval
                            _sourceSynchronizerWorkerItems[source.MonitorAgentId.Value].SyncPollingInterval(TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(source.PollingInterval)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message2 = string.Format("Gallerel Monitoring Service: Failure occurred while managing source threads");
                LogError(message2, ex);
                message = string.Format("Failure occurred while managing source threads, Exception: '{0}'", ex.ToString());
                auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// Add 5 seconds as a minimum poll time on all sources that have a lower setting.
        /// </summary>
        /// <param name="pollingInterval">Requested poll time</param>
        /// <returns>If below 5 then returns 5 else the request value</returns>
        internal static double CheckAndGetMinPollingInterval(double pollingInterval)
        {
            // Example: 0 or 3 returns 5, while 12 returns 12.
            if (pollingInterval < 5) { return 5; }
            return pollingInterval;
        }


    }
}
