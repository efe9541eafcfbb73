/*
 * Runs recurring-alarm synchronization as a periodic work item. The constructor creates one
 * RecurrenceSyncer, and each Run calls its Sync only when IsSerialKeyValid holds. Any exception
 * from Sync is caught and saved to the audit log at Error level, so a failure ends that run
 * without propagating.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Service.MonitoringService.Models;
using System;

namespace CYNOVIK.Service.MonitoringService.WorkItems
{
    class AlarmRecurrenceWorkItem : IMWorkItem
    {
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// Handles syncing of recurring alarms
        /// </summary>
        RecurrenceSyncer recurrenceSyncer;

        /// <summary>
        /// Alarm Recurrence Worker
        /// </summary>
        /// <param name="interval">Work Interval</param>
        /// <param name="currentUser">Who should log this work</param>
        /// <param name="settings">Current Settings</param>
        internal AlarmRecurrenceWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = "AlarmRecurrenceWorkItem";
            // The cast throws if settings is not an ExtendedServiceSettings, so this item can only
            // be built with those settings.
            _settings = (ExtendedServiceSettings)settings;
            // Created once and reused by every run.
            recurrenceSyncer = new RecurrenceSyncer(ref settings, currentUser);
        }

        /// <summary>
        /// Syncs recurring alarms
        /// </summary>
        protected override void Run()
        {
            if (IsSerialKeyValid)
            {
                try
                {
                    recurrenceSyncer.Sync();
                }
                catch (Exception ex)
                {
                    auditManager.Save(string.Format("Gallerel Monitoring Service: {0}", ex.ToString()), LogAuditLevel.Error);
                }
            }
        }
    }
}
