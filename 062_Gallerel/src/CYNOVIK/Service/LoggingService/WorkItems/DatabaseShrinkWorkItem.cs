/*
 * Performs nightly index and disk maintenance on the log databases inside a fixed 03:00 to 04:00
 * local-time window, then reschedules itself for the next window. Inside the window it first
 * reorganizes indexes on the active log database, pausing the cleanup and active message
 * processing work items while it does. It then collects the non-active log databases and, unless
 * they sit in a SQL Server availability group, pauses historical message processing and
 * reorganizes and shrinks each one. Paused items are resumed in nested finally blocks: active
 * processing after its step, historical processing after the shrink loop, and cleanup last.
 */
using System;
using System.Collections.Generic;
using VALRITO.Libraries.Common.Sql;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Models.Generic.Base.Time;
using CYNOVIK.Libraries.Contracts.Repositories.Utils;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Libraries.Model.Log;
using System.Linq;

namespace CYNOVIK.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Shrink database
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    internal class DatabaseShrinkWorkItem : IMWorkItem
    {
        /// <summary>
        /// Manager used for database selection, index reports, reorganize, size and shrink; it is
        /// created once per work item with the service connection string.
        /// </summary>
        readonly LogDatabasesManager logDatabasesManager;
        readonly int missingEventsDays;
        readonly int daysToKeepLogAudits;

        IServiceSettings _settings;

        /// <summary>
        /// Like the cleanup work item, it reads and validates both day counts and throws
        /// ArgumentException if either is not an integer, so the work item cannot be created with a
        /// bad value.
        /// </summary>
        internal DatabaseShrinkWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "DatabaseShrinkWorkItem";
            _settings = settings;

            var missingEventsDaysStr = systemParameterManager.GetByKey(SystemParameterKeys.MissingEventsDays).Value;
            var daysToKeepLogAuditsStr = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepLogAudits).Value;

            if (!int.TryParse(missingEventsDaysStr, out this.missingEventsDays))
            {
                throw new ArgumentException("MissingEventsDays is not a valid int");
            }

            if (!int.TryParse(daysToKeepLogAuditsStr, out this.daysToKeepLogAudits))
            {
                throw new ArgumentException("DaysToKeepLogAudits is not a valid int");
            }

            this.logDatabasesManager = new LogDatabasesManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            // Returns before the interval update at the end of Run, so with an invalid key the
            // work item keeps whatever interval it already had.
            if (!this.IsSerialKeyValid) return;

            var logAuditHelper = new LogAuditHelper("Logging Service", "Shrink Database Worker", null);
            string logMessage = String.Empty;
            logAuditHelper.StartTimer();

            var maintenanceHourStart = TimeSpan.FromHours(3);
            var maintenanceHourEnd = TimeSpan.FromHours(4);
            Interval workTimeInterval = new Interval(maintenanceHourStart, maintenanceHourEnd);
            // Captured once and used both for the window check and as the base of every
            // GetMaxWaitTime call, so all pause waits in one run share the same deadline of this
            // time plus one hour.
            TimeSpan now = DateTime.Now.TimeOfDay;

            // --------------------------------
            // Make sure we don't interfer with database cleanup 
            // and other processing threads
            // --------------------------------
            if (workTimeInterval.IsWithinInterval(now))
            {
                LogDebug("Start database maintenance");

                // Set just before cleanup is paused, so the outer finally resumes cleanup only
                // when this run paused it.
                var hasPausedOtherWorkers = false;
                // First() throws InvalidOperationException if no work item of that type is
                // registered. These lookups sit outside the try blocks, so nothing has been paused
                // yet when that happens.
                var databaseCleanupWorkItem = workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(DatabaseCleanupWorkItem)).First();
                var messageProcessingActiveWorkItem = workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(MessageProcessingActiveWorkItem)).First();

                try
                {
                    // --------------------------------
                    // Active log
                    // --------------------------------
                    try
                    {
                        LogDatabase activeLogDatabase = this.logDatabasesManager.SelectActiveLogDatabase();

                        // Maintenance of the active database, and its pauses, happen only when the
                        // index report returns at least one row.
                        if (this.logDatabasesManager.LogDatabaseReport_Indexes(activeLogDatabase).Count > 0)
                        {

                            // --------------------------------
                            // Make sure we don't interfer with database cleanup, active processing
                            // and other processing threads
                            // --------------------------------
                            hasPausedOtherWorkers = true;

                            databaseCleanupWorkItem.Pause();
                            // WaitOne returns when the item signals it has paused or when the
                            // remaining time runs out, and the result is not checked, so the
                            // reorganize goes ahead in both cases. If the deadline has already
                            // passed, GetMaxWaitTime throws TimeoutException, which leaves Run
                            // after the finally blocks resume the paused items.
                            databaseCleanupWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));
                            messageProcessingActiveWorkItem.Pause();
                            messageProcessingActiveWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                            LogDebug("Maintenance: Reorganize index on active Log database");
                            ReorganizeIndexOnDatabase(logAuditHelper, activeLogDatabase);
                        }
                    }
                    finally
                    {
                        // Runs on every path out of the active-log step, whether or not active
                        // processing was paused above.
                        messageProcessingActiveWorkItem.Resume();
                    }

                    // -------------------------
                    // Select all None Active 
                    // and > 1 Day Active and < 1 Day Offline
                    // -------------------------
                    // -------------------------
                    // SHAKING connection issue
                    // -------------------------
                    // Address CORE-700
                    List<LogDatabase>
                        logDatabasesToProcess = logDatabasesManager.SelectAllNoneActive(true);

                    // -------------------------
                    // DB in Availability Group?
                    // -------------------------
                    if (logDatabasesToProcess.Count > 0)
                    {
                        // Triggered on cluster setup
                        bool isClusterInvolved = false;

                        // Make sure we have no AGs between databases on Single Servers
                        if (logDatabasesToProcess.Select(db => db.Server).Distinct().Count() == 1)
                        {
                            // This check is made only when every database to process is on one
                            // server. For three databases across two servers the distinct count is
                            // 2, isClusterInvolved stays false, and the per-database check in the
                            // loop below decides instead.
                            MicrosoftSqlServerManager manager = new MicrosoftSqlServerManager(
                                logDatabasesToProcess.First().GetConnectionString());

                            var availabilityGroup =
                                manager.GetAvailabilityGroup();

                            // An availability group on that one server makes the whole shrink pass
                            // skip every database in the list.
                            if (availabilityGroup != null)
                            {
                                isClusterInvolved = true;
                            }
                        }

                        // -------------------------
                        // DB in Availability Group?
                        // -------------------------
                        if (isClusterInvolved == false)
                        {
                            // Get my work items
                            var messageProcessingHistoricalWorkItem = workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(MessageProcessingHistoricalWorkItem)).First();

                            // --------------------------------
                            // Make sure we don't interfer with database cleanup, active processing
                            // and other processing threads
                            // --------------------------------
                            try
                            {
                                LogDebug(String.Format("{0} is requesting to run exclusively pause two interfering threads", this.WorkItemName));

                                // If cleanup is already paused or pausing, for example by the
                                // active-log step above, it is not paused a second time.
                                if (databaseCleanupWorkItem.State != WorkItemState.PauseRequested &&
                                        databaseCleanupWorkItem.State != WorkItemState.Paused)
                                {
                                    // --------------------------------
                                    // Make sure we don't interfer with database cleanup 
                                    // and other processing threads
                                    // --------------------------------
                                    hasPausedOtherWorkers = true;

                                    databaseCleanupWorkItem.Pause();
                                    databaseCleanupWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));
                                }
                                // Historical processing is paused only for the shrink loop and is
                                // resumed in the finally below, before cleanup.
                                messageProcessingHistoricalWorkItem.Pause();
                                messageProcessingHistoricalWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                                logMessage = String.Format("Start shrink of {0} Log databases", logDatabasesToProcess.Count);
                                auditManager.Save(logAuditHelper.CreateLog(logMessage, LogAuditStatus.Information));
                                LogInformation(logMessage);

                                // Running total of size differences; a database that grows during
                                // its shrink adds a negative amount. For example, 500 MB to 420 MB
                                // adds 80 and 300 MB to 305 MB adds -5, for a total of 75.
                                long savedMegabytes = 0;
                                foreach (var logDatabase in logDatabasesToProcess)
                                {
                                    // Address CORE-714
                                    MicrosoftSqlServerManager manager = new MicrosoftSqlServerManager(
                                        logDatabase.GetConnectionString());

                                    var availabilityGroup =
                                        manager.GetAvailabilityGroup();

                                    // Each database is checked again, because databases on
                                    // different servers skip the single-server check above. A
                                    // database in an availability group is skipped with a debug
                                    // log.
                                    if (availabilityGroup == null)
                                    {
                                        // Reorganize and shrink have separate try blocks, so a
                                        // failed reorganize is audited and the shrink of the same
                                        // database still runs.
                                        try
                                        {
                                            // --------------------------------
                                            // Time to reorganize indexes
                                            // before we shrink :)
                                            // NOTE: It is important to do this on
                                            //       each non-active log database
                                            // --------------------------------
                                            if (this.logDatabasesManager.LogDatabaseReport_Indexes(logDatabase).Count > 0)
                                            {
                                                LogDebug(String.Format("Maintenance: Reorganize index of Log {0}",
                                                    logDatabase.DatabaseOnServerToString()));

                                                ReorganizeIndexOnDatabase(logAuditHelper, logDatabase);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logMessage =
                                                String.Format(
                                                    "Exception occurred during reorganize of Log {0}, Error: {1}",
                                                    logDatabase.DatabaseOnServerToString(), ex.Message);
                                            auditManager.Save(logAuditHelper.CreateLog(logMessage, LogAuditStatus.Failure, LogAuditLevel.Error));
                                            LogError(String.Format("{0} {1}", this.WorkItemName, logMessage), ex);
                                        }

                                        try
                                        {
                                            int originalSize = this.logDatabasesManager.SizeInMegabyte(logDatabase);

                                            this.logDatabasesManager.Shrink(logDatabase);

                                            int newSize = this.logDatabasesManager.SizeInMegabyte(logDatabase);

                                            int saved = originalSize - newSize;
                                            savedMegabytes = savedMegabytes + saved;

                                            // Only a positive saving for a single database is
                                            // logged and audited.
                                            if (saved > 0)
                                            {
                                                logMessage = String.Format("Shrink of {0} saved {1} MB",
                                                    logDatabase.DatabaseOnServerToString(), saved);
                                                auditManager.Save(
                                                    logAuditHelper.CreateLog(logMessage, LogAuditStatus.Information));
                                                LogInformation(logMessage);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logMessage =
                                                String.Format(
                                                    "Exception occurred during shrink of Log {0}, Error: {1}",
                                                    logDatabase.DatabaseOnServerToString(), ex.Message);
                                            auditManager.Save(logAuditHelper.CreateLog(logMessage, LogAuditStatus.Failure, LogAuditLevel.Error));
                                            LogError(String.Format("{0} {1}", this.WorkItemName, logMessage), ex);
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        LogDebug(
                                            String.Format("Maintenance: Skip shrink for Always On databases, Log {0}",
                                                logDatabase.DatabaseOnServerToString()));
                                    }
                                }


                                // The total is reported only when the summed saving is positive;
                                // otherwise the message carries no figure.
                                if (savedMegabytes > 0)
                                {
                                    logMessage =
                                        String.Format(
                                            "Completed shrink of Log databases, saved a total disk space of {0} MB",
                                            savedMegabytes);
                                }
                                else
                                {
                                    logMessage = "Completed shrink of Log databases";
                                }

                                auditManager.Save(logAuditHelper.CreateLog(logMessage, LogAuditStatus.Success));
                                LogInformation(logMessage);
                            }
                            finally
                            {
                                LogDebug(String.Format("{0} is no longer required to run exclusively resume other two threads", this.WorkItemName));
                                messageProcessingHistoricalWorkItem.Resume();
                            }
                        }
                    }
                }
                finally
                {
                    // Resumed last, after historical and active processing, and only if this run
                    // paused it.
                    if (hasPausedOtherWorkers)
                    {
                        databaseCleanupWorkItem.Resume();
                    }
                }
            }

            // --------------------------------
            // Calculate time to sleep until
            // next maintenance period
            // --------------------------------
            TimeSpan interval = workTimeInterval.NextStart(DateTime.Now.TimeOfDay);
            // Reached on every call that passes the serial key check, inside or outside the
            // window. The time from NextStart is passed to UpdateInterval in milliseconds, with 10
            // added.
            this.UpdateInterval(interval.TotalMilliseconds + 10);
        }

        /// <summary>
        /// Returns how long a pause wait may still block, counting down to one hour after the run's
        /// start time. With now at 03:10 and a call at 03:25, max is 04:10 and the result is 45
        /// minutes; a call at or after 04:10 throws TimeoutException. When now is 23:00 or later,
        /// now plus one hour would be 24:00 or more, which TimeOfDay never reaches, so a fixed hour
        /// is returned instead.
        /// </summary>
        private static TimeSpan GetMaxWaitTime(TimeSpan now)
        {
            // Between 00:00 and 23:00
            if (now < TimeSpan.FromHours(23))
            {
                TimeSpan max = now.Add(TimeSpan.FromHours(1));
                if (DateTime.Now.TimeOfDay >= max)
                {
                    throw new TimeoutException("Time to pause threads has reached it's max time");
                }
                return max - DateTime.Now.TimeOfDay;
            }

            return TimeSpan.FromHours(1);
        }
        /// <summary>
        /// Reorganizes the indexes of one database and audits the number changed when it is above
        /// zero. Every exception is caught, audited and logged, so callers go on to their next
        /// step.
        /// </summary>
        private void ReorganizeIndexOnDatabase(LogAuditHelper logAuditHelper, LogDatabase logDatabase)
        {
            string logMessage;

            try
            {
                int count = this.logDatabasesManager.IndexesReorganize(logDatabase);
                if (count > 0)
                {
                    logMessage = String.Format("Reorganized of {0} changed {1} indexes to increase performance",
                        logDatabase.DatabaseOnServerToString(), count);
                    auditManager.Save(logAuditHelper.CreateLog(logMessage, LogAuditStatus.Success));
                    LogInformation(logMessage);
                }
            }
            catch (Exception ex)
            {
                logMessage =
                    String.Format(
                        "Exception occurred during reorganize of indexes on Log {0}, Error: {1}",
                        logDatabase.DatabaseOnServerToString(), ex.Message);
                auditManager.Save(logAuditHelper.CreateLog(logMessage, LogAuditStatus.Failure, LogAuditLevel.Error));
                LogError(String.Format("{0} {1}", this.WorkItemName, logMessage), ex);
            }
        }
    }
}
