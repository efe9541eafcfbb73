/*
 * Reorganizes fragmented indexes of the active log database once a day, in the window from three
 * to four hours after midnight, local time. Each Run checks the serial key and the
 * DatabaseMaintenance system parameter, reorganizes if the current time lies inside the window,
 * and then resets its own interval toward the window's next start. Before reorganizing, it pauses
 * the active-database clean and event-processing work items found through the work item
 * controller. It waits for each one to signal that it has paused, and resumes both afterwards.
 */
namespace Gallerel.Service.LoggingService.WorkItems
{
    using System;
    using System.Linq;
    using VALRITO.Libraries.Common.Sql;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.WorkItems.Base;
    using VALRITO.Models.Generic.Base.Time;
    using CYNOVIK.Libraries.Core;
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
    /// WorkItem for handling maintenance of Active databases
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    /// <seealso cref="log4net.ILog" />
    internal class MaintenanceActiveDatabaseWorkItem : IMWorkItem
    {
        private static readonly ILog _log = LogManager.GetLogger("MaintenanceActiveDatabaseWorkItem");

        /// <summary>
        /// Created once in the constructor from the settings' connection string and reused for
        /// every lookup, report and reorganize call.
        /// </summary>
        private readonly LogDatabasesManager _logDatabasesManager;
        private IServiceSettings _settings;

        internal MaintenanceActiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "MaintenanceActiveDatabaseWorkItem";
            this._settings = settings;
            this._logDatabasesManager = new LogDatabasesManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            // Any exception that escapes the steps below is logged here and never reaches the
            // caller of Run.
            try
            {
                if (!this.IsSerialKeyValid)
                {
                    return;
                }

                LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Maintenance Active Database Worker");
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
                            _log.Debug("Skip daily database maintenance of active database since disabled");
                            // Returning here skips UpdateInterval, so the work item keeps its
                            // current interval and checks again at its next run.
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A value that can't be parsed ends this run, again without rescheduling.
                        _log.Fatal(string.Format("Could not load DatabaseMaintenance from {0}", systemParameterConfig.Value), exception);
                        return;
                    }
                }

                var whenToRunInterval = new Interval(TimeSpan.FromHours(3), TimeSpan.FromHours(4));
                // Captured once and passed on, where it anchors the one-hour limit for pausing the
                // other work items.
                var now = DateTime.Now.TimeOfDay;
                if (whenToRunInterval.IsWithinInterval(now))
                {
                    _log.Debug("Start daily database maintenance of active database");
                    this.ReindexActiveDatabase(logAuditHelper, now);
                }

                // The new interval is the TimeSpan returned by NextStart, in milliseconds, plus a
                // 10 ms margin.
                var nextStart = whenToRunInterval.NextStart(DateTime.Now.TimeOfDay);

                this.UpdateInterval(nextStart.TotalMilliseconds + 10);
            }
            catch (Exception exception)
            {
                _log.Error("Failed with daily database maintenance of active database", exception);
            }
        }

        /// <summary>
        /// Reads the index report of the active database and reorganizes only when the report lists
        /// at least one index; an empty report just logs that nothing is needed. Errors, including
        /// a TimeoutException from GetMaxWaitTime, are caught below and logged with the database
        /// name once it has been loaded.
        /// </summary>
        private void ReindexActiveDatabase(LogAuditHelper logAuditHelper, TimeSpan now)
        {
            LogDatabase logDatabase = null;
            try
            {
                logDatabase = _logDatabasesManager.SelectActiveLogDatabase();
                var confirmFragmentation = this._logDatabasesManager.LogDatabaseReport_Indexes(logDatabase);

                if (confirmFragmentation.Count > 0)
                {
                    var isWaitingForThreadsToPause = false;

                    // Single needs exactly one registered work item of each type; none or several
                    // throw, and the catch below logs it.
                    var workItemClean = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(CleanActiveDatabaseWorkItem)).Single();
                    var workItemEventProcessing = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(EventProcessingActiveDatabaseWorkItem)).Single();
                    // If the clean work item is not running, the method returns before pausing
                    // anything, so no reorganize happens in this run.
                    if (workItemClean.State == WorkItemState.NotRunning)
                    {
                        return;
                    }

                    try
                    {
                        _log.Info(string.Format("Found {0} indexes with high fragmentation count, will reorganize index after pausing active clean and processing threads", confirmFragmentation.Count));

                        // Set before the first Pause, so the finally block resumes both work items
                        // even if pausing or waiting throws.
                        isWaitingForThreadsToPause = true;
                        workItemClean.Pause();
                        // Each wait is limited to the time left in the hour after this run's start
                        // time.
                        workItemClean.HasPaused.WaitOne(GetMaxWaitTime(now));
                        workItemEventProcessing.Pause();
                        workItemEventProcessing.HasPaused.WaitOne(GetMaxWaitTime(now));

                        _log.Info("Start to reorganize indexes on active log " + logDatabase.DatabaseOnServerToString());

                        this.ReorganizeIndexOnDatabase(logAuditHelper, logDatabase);
                        
                        _log.Info("Finished to reorganize indexes on active log " + logDatabase.DatabaseOnServerToString());
                       
                    }
                    finally
                    {
                        if (isWaitingForThreadsToPause)
                        {
                            // Resumes event processing first, then clean, the reverse of the pause
                            // order.
                            workItemEventProcessing.Resume();
                            workItemClean.Resume();
                        }
                    }
                }
                else
                {
                    _log.Info("Found no indexes with high fragmentation count in active log " + logDatabase.DatabaseOnServerToString() + ", will wait until tomorrow");
                }
            }
            catch (Exception exception)
            {
                if (logDatabase != null)
                {
                    _log.Error("Failed to reorganize indexes on active log " + logDatabase.DatabaseOnServerToString(), exception);
                }
                else
                {
                    _log.Error("Failed to reorganize indexes on active log database", exception);
                }
            }
        }

        /// <summary>
        /// Returns how long a pause wait may still last so that all waiting ends one hour after
        /// now. Example: with now at 03:10 and the clock at 03:40 it returns 20 minutes; at 04:10
        /// or later it throws TimeoutException. From 23:00 on, where now plus one hour would pass
        /// midnight, it returns a flat hour instead.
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
        /// Writes a success audit entry and a log line only when at least one index changed; a
        /// count of zero records nothing. Failures are caught here, audited as critical errors and
        /// logged, so they never reach the caller.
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
