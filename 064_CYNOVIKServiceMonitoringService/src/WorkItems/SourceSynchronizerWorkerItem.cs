using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using System;

namespace CYNOVIK.Service.MonitoringService.WorkItems
{
    /// <summary>
    /// Runs the sync and notification cycle for one monitor agent on its own polling interval.
    /// </summary>
    public class SourceSynchronizerWorkerItem : IMWorkItem
    {
        private SourceSyncer sourceSyncer;
        private IServiceSettings _settings;
        private int _id;
        private string _name;

        /// <summary>
        /// Source Synchronizer Worker
        /// </summary>
        /// <param name="interval">Work Interval</param>
        /// <param name="currentUser">Who should log this work</param>
        /// <param name="settings">Current Settings</param>
        /// <param name="monitorAgentId">Who to synchronize</param>
        /// <param name="monitorAgentName">Name of the source</param>
        internal SourceSynchronizerWorkerItem(double interval, string currentUser, ref IServiceSettings settings, int monitorAgentId, string monitorAgentName) : base(interval, currentUser, ref settings)
        {
            _name = monitorAgentName;
            _id = monitorAgentId;
            // The name carries the agent id, which keeps worker names distinct per agent.
            WorkItemName = string.Format("SourceSynchronizer({0})", _id);
            _settings = settings;
            sourceSyncer = new SourceSyncer(interval, currentUser, ref settings, _id);
        }

        /// <summary>
        /// Synchronizes results, triggers sending of notifications that have not been sendt yet and schedules new notifications to be sendt
        /// </summary>
        protected override void Run()
        {
            if (IsSerialKeyValid)
            {
                LogAuditHelper logAuditHelper = new LogAuditHelper("Monitoring Service", "Source Synchronizer Worker");
                string message;
                try
                {
                    logAuditHelper.StartTimer();
                    message = "Start " + SynchronizingNameId();
                    auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Start, LogAuditLevel.Informational));
                    LogInformation(message);

                    bool shouldStop = false;
                    // The syncer reports through shouldStop when the agent is marked as deleted.
                    sourceSyncer.SyncAndNotify(out shouldStop, ref logAuditHelper);

                    if (shouldStop)
                    {
                        message = "Stopping worker for " + SynchronizingNameId() + ", the Monitor Agent is marked as deleted";
                        auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Informational, LogAuditLevel.Informational));
                        LogInformation(message);
                        // The worker stops itself here; the coordinator then drops its dictionary
                        // entry once the agent is no longer active.
                        this.Stop();
                    }
                    else
                    {
                        // some poll times might have been overrided by the policy, sync up possible changes
                        SyncPollingInterval(sourceSyncer.sourcePollingInterval);
                    }
                    message = "Completed " + SynchronizingNameId();
                    auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Completed, LogAuditLevel.Informational));
                    LogInformation(message);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the worker stays scheduled for the next interval.
                    message = string.Format("Failed while {0}, Exception: '{1}'", SynchronizingNameId(), ex);
                    auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
                    LogError("Failed while " + SynchronizingNameId() + " Exception", ex);
                }
            }
        }

        private string SynchronizingNameId()
        {
            return string.Format("synchronizing Monitoring Agent '{0}' with id {1}", _name, _id);
        }

        /// <summary>
        /// Sync the interval of polling, if the polling has been updated.
        /// </summary>
        /// <param name="interval">The current interval of this source</param>
        public void SyncPollingInterval(double interval)
        {
            // Applied before comparing, so a value under 5 never reaches the timer.
            interval = SourceCoordinatorWorkerItem.CheckAndGetMinPollingInterval(interval);
            // UpdateInterval is only called on a real change, which avoids resetting the timer
            // every tick.
            if (this.Interval != interval)
            {
                this.UpdateInterval(interval);
            }
        }
    }
}
