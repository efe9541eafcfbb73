/*
 * Deletes old monitor events from log databases on each run. When IsSerialKeyValid holds, Run
 * reads the days-to-keep system parameter and computes a UTC cutoff. It then calls
 * DeleteOldMonitorEvents, with the run's correlation id, for each writable, available log database
 * whose StartDate is before that cutoff. Start, completion and failures are all saved to the audit
 * log through one LogAuditHelper per run.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using System;
using System.Linq;

namespace CYNOVIK.Service.MonitoringService.WorkItems
{
    /// <summary>
    /// Cleanup Monitor Data Worker
    /// </summary>
    class DatabaseCleanupWorkItem : IMWorkItem
    {
        private ExtendedServiceSettings _settings;

        private readonly MonitorEventManager monitorEventManager;
        private readonly LogDatabasesManager logDatabaseManager;

        /// <summary>
        /// Database Cleanup Worker
        /// </summary>
        /// <param name="interval">Work Interval</param>
        /// <param name="currentUser">Who should log this work</param>
        /// <param name="settings">Current Settings</param>
        internal DatabaseCleanupWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = "DatabaseCleanupWorkItem";
            _settings = (ExtendedServiceSettings)settings;

            // Both managers are created once from the connection string and reused by every run.
            monitorEventManager = new MonitorEventManager(settings.ConnectionString, currentUser);
            logDatabaseManager = new LogDatabasesManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            if (IsSerialKeyValid)
            {
                LogAuditHelper logAuditHelper = new LogAuditHelper("Monitoring Service", "Database Cleanup Worker");

                string message = string.Empty;
                try
                {
                    logAuditHelper.StartTimer();
                    message = "Start cleanup of old Monitor Events";
                    auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Start, LogAuditLevel.Informational));

                    // int.Parse throws on a non-numeric value; the outer catch then logs a
                    // failure, and no database is cleaned in that run.
                    int daysToKeep = int.Parse(systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMonitorEvents).Value);

                    // Negating the day count moves the cutoff back in time: with daysToKeep 30,
                    // the cutoff is 30 days before the current UTC time.
                    DateTime dateTimeDiff = DateTime.UtcNow.AddDays((-daysToKeep));

                    // Read-only databases, and databases whose StartDate is on or after the
                    // cutoff, are skipped. ToList fixes the set of databases before any deletion
                    // starts.
                    foreach (LogDatabase logDatabase in logDatabaseManager.GetAll().Where(ld => !ld.IsReadOnly && ld.StartDate < dateTimeDiff).ToList())
                    {
                        // An unavailable database is skipped without an audit entry.
                        if (logDatabaseManager.IsAvailable(logDatabase))
                        {
                            // Failures are caught per database, so one failing database neither
                            // stops the others nor prevents the Completed entry.
                            try
                            {
                                monitorEventManager.DeleteOldMonitorEvents(logDatabase, logAuditHelper.CorrelationId);
                            }
                            catch (Exception ex)
                            {
                                message = string.Format("Failed to cleanup old Monitor Events in database {0}, exception '{1}'", logDatabase.DatabaseOnServerToString(), ex.ToString());
                                auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
                            }
                        }
                    }
                    message = "Completed cleanup old Monitor Events";
                    auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Completed, LogAuditLevel.Informational));

                }
                catch (Exception ex)
                {
                    message = string.Format("Failed to cleanup old Monitor Events, exception '{0}'", ex.ToString());
                    auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
                }
            }
        }
    }
}
