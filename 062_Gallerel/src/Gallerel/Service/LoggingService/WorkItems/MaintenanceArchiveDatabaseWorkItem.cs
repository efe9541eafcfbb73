/*
 * Runs daily maintenance on all non-active log databases, read-only ones included, in the window
 * from three to four hours after midnight, local time. The maintenance reorganizes fragmented
 * indexes and shrinks each database, with audit entries and log lines for the results. Run takes
 * the same steps as the active-database maintenance: serial key and DatabaseMaintenance checks, a
 * time-window test, then rescheduling toward the next window start. When all databases are on one
 * server and the first one reports an availability group, nothing is done. Otherwise the archive
 * clean and event-processing work items are paused during the work and resumed after it, and any
 * database in an availability group is skipped.
 */
namespace Gallerel.Service.LoggingService.WorkItems
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using VALRITO.Libraries.Common.Sql;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.WorkItems.Base;
    using VALRITO.Models.Generic.Base.Time;
    using CYNOVIK.Libraries.Core;
    using CYNOVIK.Libraries.DAL.Config;
    using CYNOVIK.Libraries.Model.Api.v4.LogDatabaseReport;
    using CYNOVIK.Libraries.Model.Config;
    using CYNOVIK.Libraries.Model.Config.SystemParameters;
    using CYNOVIK.Libraries.Model.Log;
    using CYNOVIK.Libraries.Service;
    using CYNOVIK.Libraries.Service.Contracts;
    using CYNOVIK.Libraries.Utils.Helpers;
    using log4net;
    using Newtonsoft.Json;

    /// <summary>
    /// WorkItem for handling maintenance of Archive databases
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    /// <seealso cref="log4net.ILog" />
    internal class MaintenanceArchiveDatabaseWorkItem : IMWorkItem
    {
        private static readonly ILog _log = LogManager.GetLogger("MaintenanceArchiveDatabaseWorkItem");

        /// <summary>
        /// Created once in the constructor and reused for listing, index reports, reorganizing,
        /// size readings and shrinking.
        /// </summary>
        private readonly LogDatabasesManager _logDatabasesManager;
        private IServiceSettings _settings;

        internal MaintenanceArchiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "MaintenanceArchiveDatabaseWorkItem";
            this._settings = settings;
            this._logDatabasesManager = new LogDatabasesManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            // Any exception that escapes the steps below, including TimeoutException and Single
            // failures from the maintenance method, is logged here.
            try
            {
                if (!this.IsSerialKeyValid)
                {
                    return;
                }

                LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Maintenance Archive Database Worker");
                logAuditHelper.StartTimer();

                // A missing parameter, or one that deserializes to null, leaves maintenance
                // enabled; only an explicit Enabled of false turns it off.
                var systemParameterConfig = this.systemParameterManager.GetByKey(SystemParameterKeys.DatabaseMaintenance);
                if (systemParameterConfig != null)
                {
                    try
                    {
                        var parameters =
                            JsonConvert.DeserializeObject<DatabaseMaintenance>(systemParameterConfig.Value);
                        if (parameters != null && parameters.Enabled == false)
                        {
                            _log.Debug("Skip daily database maintenance of archive database since disabled");
                            // Returning here skips UpdateInterval, so the current interval stays
                            // in force until the next run checks again.
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A value that can't be parsed ends this run, also without rescheduling.
                        _log.Fatal(string.Format("Could not load DatabaseMaintenance from {0}", systemParameterConfig.Value), exception);
                        return;
                    }
                }

                var whenToRunInterval = new Interval(TimeSpan.FromHours(3), TimeSpan.FromHours(4));
                // Captured once and passed on to anchor the one-hour limit for pausing the other
                // work items.
                var now = DateTime.Now.TimeOfDay;
                if (whenToRunInterval.IsWithinInterval(now))
                {
                    _log.Debug("Start daily database maintenance of archive database");
                    this.ReindexAndShrinkArchiveDatabases(logAuditHelper, now);
                }

                // The new interval is the TimeSpan returned by NextStart, in milliseconds, plus a
                // 10 ms margin.
                var nextStart = whenToRunInterval.NextStart(DateTime.Now.TimeOfDay);

                this.UpdateInterval(nextStart.TotalMilliseconds + 10);
            }
            catch (Exception exception)
            {
                _log.Error("Failed with daily database maintenance of archive database", exception);
            }
        }

        /// <summary>
        /// Returns at once when there are no non-active databases. Each database first gets an
        /// index reorganize, when its index report is not empty, and then a shrink. Each step sits
        /// in its own try, so a failure on one database or step doesn't stop the others.
        /// </summary>
        private void ReindexAndShrinkArchiveDatabases(LogAuditHelper logAuditHelper, TimeSpan now)
        {
            string message = string.Empty;
            List<LogDatabase> logDatabases = this._logDatabasesManager.SelectAllNoneActive(includeReadOnly: true);
            if (logDatabases.Count <= 0)
            {
                return;
            }

            // Check if AlwaysOn is setup
            bool isAlwaysOn = false;
            // The availability group check runs here only when every database is on the same
            // server. With databases on several servers, isAlwaysOn stays false and the check
            // moves into the per-database loop.
            if (logDatabases.Select(db => db.Server).Distinct().Count() == 1)
            {
                var manager = new MicrosoftSqlServerManager(logDatabases.First().GetConnectionString());
                if (manager.GetAvailabilityGroup() != null)
                {
                    isAlwaysOn = true;
                }
            }

            // Pause workItems if sharing same process
            if (!isAlwaysOn)
            {
                // When isAlwaysOn is true, this whole block is skipped, so no pause, reorganize or
                // shrink happens in this run. Single needs exactly one registered work item of
                // each type; otherwise it throws out to the catch in Run.
                var workItemClean = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(CleanArchiveDatabaseWorkItem)).Single();
                var workItemEventProcessing = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(EventProcessingArchiveDatabaseWorkItem)).Single();
                // If the clean work item is not running, the method returns before anything is
                // paused, so nothing needs resuming.
                if (workItemClean.State == WorkItemState.NotRunning)
                {
                    return;
                }

                var isWaitingForThreadsToPause = false;
                try
                {
                    _log.Debug(string.Format("{0} is requesting to run exclusively pause two interfering threads", this.WorkItemName));
                    // Set before the first Pause, so the finally block resumes both work items
                    // even if pausing or waiting throws.
                    isWaitingForThreadsToPause = true;
                    workItemClean.Pause();
                    // Each wait is limited to the time left in the hour after this run's start
                    // time.
                    workItemClean.HasPaused.WaitOne(GetMaxWaitTime(now));
                    workItemEventProcessing.Pause();
                    workItemEventProcessing.HasPaused.WaitOne(GetMaxWaitTime(now));

                    message = string.Format("Start shrink of {0} Log databases", logDatabases.Count);
                    // The count here includes databases that the loop may later skip for being in
                    // an availability group.
                    this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Info, LogAuditLevel.Information));
                    _log.Info(message);

                    // Run maintenance
                    long aggregatedSavedDiskSpace = 0;
                    foreach (LogDatabase logDatabase in logDatabases)
                    {
                        var manager = new MicrosoftSqlServerManager(logDatabase.GetConnectionString());
                        // A database in an availability group skips both reorganize and shrink.
                        if (manager.GetAvailabilityGroup() != null)
                        {
                            _log.Debug("Maintenance: Skip shrink for Always On databases, Log " + logDatabase.DatabaseOnServerToString());
                            continue;
                        }

                        try
                        {
                            // ReorganizeIndexOnDatabase catches its own errors, so this catch
                            // handles failures from reading the index report.
                            if (this._logDatabasesManager.LogDatabaseReport_Indexes(logDatabase).Count > 0)
                            {
                                _log.Debug(string.Format("Maintenance: Reorganize index of Log {0}", logDatabase.DatabaseOnServerToString()));

                                this.ReorganizeIndexOnDatabase(logAuditHelper, logDatabase);
                            }
                        }
                        catch (Exception exception)
                        {
                            message =
                                string.Format(
                                    "Exception occurred during reorganize of Log {0}, Error: {1}",
                                    logDatabase.DatabaseOnServerToString(),
                                    exception.Message);
                            this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Critical));
                            _log.Error(base.WorkItemName + " " + message, exception);
                        }

                        try
                        {
                            var diskSpaceBefore = this._logDatabasesManager.SizeInMegabyte(logDatabase);
                            this._logDatabasesManager.Shrink(logDatabase);
                            var diskSpaceAfter = this._logDatabasesManager.SizeInMegabyte(logDatabase);
                            // Size before minus size after. Example: 500 MB before and 420 MB
                            // after gives 80 MB, which is audited. A database that grew adds a
                            // negative amount to the total and writes no entry.
                            var usedDiskSpace = diskSpaceBefore - diskSpaceAfter;
                            aggregatedSavedDiskSpace += usedDiskSpace;
                            if (usedDiskSpace > 0)
                            {
                                message =
                                    string.Format(
                                        "Shrink of {0} saved {1} MB",
                                        logDatabase.DatabaseOnServerToString(),
                                        usedDiskSpace);
                                this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Info, LogAuditLevel.Information));
                                _log.Info(message);
                            }
                        }
                        catch (Exception exception)
                        {
                            message =
                                string.Format(
                                    "Exception occurred during shrink of Log {0}, Error: {1}",
                                    logDatabase.DatabaseOnServerToString(),
                                    exception.Message);
                            this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Critical));
                            _log.Error(base.WorkItemName + " " + message, exception);
                        }
                    }

                    // The total appears in the final message only when it is positive.
                    if (aggregatedSavedDiskSpace > 0)
                    {
                        message = string.Format("Completed shrink of Log databases, saved a total disk space of {0} MB", aggregatedSavedDiskSpace);
                    }
                    else
                    {
                        message = "Completed shrink of Log databases";
                    }

                    this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Information));
                    _log.Info(message);
                }
                finally
                {
                    if (isWaitingForThreadsToPause)
                    {
                        _log.Debug(base.WorkItemName + " is no longer required to run exclusively resuming archive clean and processing threads");

                        // Resumes clean first, then event processing, the same order as the pause.
                        workItemClean.Resume();
                        workItemEventProcessing.Resume();
                    }
                }
            }
        }

        /// <summary>
        /// Returns how long a pause wait may still last so that waiting ends one hour after now.
        /// Example: with now at 03:10 and the clock at 03:25 it returns 45 minutes; past 04:10 it
        /// throws TimeoutException. From 23:00 on it returns a flat hour, so the limit never
        /// crosses midnight.
        /// </summary>
        private static TimeSpan GetMaxWaitTime(TimeSpan now)
        {
            if (now < TimeSpan.FromHours(23))
            {
                var oneHour = now.Add(TimeSpan.FromHours(1));
                if (DateTime.Now.TimeOfDay >= oneHour)
                {
                    throw new TimeoutException("Time to pause threads has reached it's max time");
                }

                return oneHour - DateTime.Now.TimeOfDay;
            }

            return TimeSpan.FromHours(1);
        }

        /// <summary>
        /// Writes a success audit entry and a log line only when at least one index changed.
        /// Failures are caught here, audited as critical errors and logged, so the caller's loop
        /// goes on to shrinking.
        /// </summary>
        private void ReorganizeIndexOnDatabase(LogAuditHelper logAuditHelper, LogDatabase logDatabase)
        {
            string message;
            try
            {
                var indexesReorganized = this._logDatabasesManager.IndexesReorganize(logDatabase);
                if (indexesReorganized > 0)
                {
                    message =
                        string.Format(
                            "Reorganized of {0} changed {1} indexes to increase performance",
                            logDatabase.DatabaseOnServerToString(),
                            indexesReorganized);
                    this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Information));
                    _log.Info(message);
                }
            }
            catch (Exception exception)
            {
                message =
                    string.Format(
                        "Exception occurred during reorganize of indexes on Log {0}, Error: {1}",
                        logDatabase.DatabaseOnServerToString(),
                        exception.Message);
                this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Critical));
                _log.Error(string.Format("{0} {1}", base.WorkItemName, message), exception);
            }
        }
    }
}
