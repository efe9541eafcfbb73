/*
 * Runs a periodic cleanup pass over every log database returned by SelectAllNoneActive while the
 * MaintenanceArchiveDatabaseWorkItem and EventProcessingArchiveDatabaseWorkItem instances are
 * paused. Run looks up the active BizTalk log agents once and pauses both work items within a
 * one-hour window from GetMaxWaitTime. It then applies the same delete steps to each database,
 * newest StartDate first, and resumes both work items in its finally block. BizTalk-specific steps
 * are further limited by each database's EndDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using VALRITO.Libraries.Common.Cache;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using Gallerel.Service.LoggingService.Helpers;
using LazyCache;
using DateTimeHelper = VALRITO.Libraries.Common.Time.DateTimeHelper;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Class CleanArchiveDatabaseWorkItem.
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    internal class CleanArchiveDatabaseWorkItem : IMWorkItem
    {
        #region Member Variables

        private readonly int missingEventsDays;
        private readonly int daysToKeepLogAudits;
        private readonly VALRITO.Libraries.Service.Contracts.IServiceSettings _settings;

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(nameof(CleanArchiveDatabaseWorkItem));

        private IAppCache _cache;

        #endregion

        #region Constructors

        internal CleanArchiveDatabaseWorkItem(double interval, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings) :
            base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "CleanArchiveDatabaseWorkItem";
            this._settings = settings;

            _cache = new CachingService(CacheManager.Instance.GetCache(_settings.ConnectionString));

            CleanHelper.GetSystemParameters(this.systemParameterManager, out missingEventsDays,
              out daysToKeepLogAudits);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Run this work item
        /// </summary>
        protected override void Run()
        {
            if (!this.IsSerialKeyValid)
                return;

            LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Database Cleanup Worker");

            // Get work item to pause

            var maintenanceActiveDatabaseWorkItem = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(MaintenanceArchiveDatabaseWorkItem)).Single();
            // Single throws unless exactly one work item of each type is registered; this and the
            // agent query below sit outside the try, so such a failure leaves Run before anything
            // is paused.
            var eventProcessingActiveDatabaseWorkItem = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(EventProcessingArchiveDatabaseWorkItem)).Single();

            // Queried once and reused for every database in the loop.
            var biztalkLogAgents = new LogAgentManager(_settings.ConnectionString, this.CurrentUser)
                .GetAllActive()
                .Where(la => la.BizTalkLogAgent != null && la.BizTalkLogAgent.IsActive)
                .ToList();

            var runDeleteMessageDataForMissingEvents = biztalkLogAgents.Count > 0;

            try
            {
                #region Pause all LogDatabase work items

                // Captured before the database list and manager setup, so both pause waits share a
                // deadline of this time plus one hour.
                var now = DateTime.Now.TimeOfDay;

                var databaseManager =
                    new LogDatabasesManager(_settings.ConnectionString, this.CurrentUser);

                logAuditHelper.StartTimer();

                var manager = new MessageDataManager(_settings.ConnectionString, this.CurrentUser);

                var eventManager = new EventManager(_settings.ConnectionString, this.CurrentUser);

                if (maintenanceActiveDatabaseWorkItem.State == WorkItemState.Stopped)
                {
                    // Returning here still passes through finally, which resumes both work items.
                    return;
                }
                maintenanceActiveDatabaseWorkItem.Pause();
                // The WaitOne result isn't checked, so a wait that runs out still lets cleanup
                // proceed; once the hour has passed, GetMaxWaitTime throws TimeoutException,
                // ending the whole pass in the outer catch.
                maintenanceActiveDatabaseWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                eventProcessingActiveDatabaseWorkItem.Pause();
                eventProcessingActiveDatabaseWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                _log.Debug(this.WorkItemName + " is running");

                #endregion

                // ToList materializes the list before any deletes. Newest databases come first, so
                // if a step throws partway through, the older databases not yet reached are the
                // ones left unprocessed this run.
                foreach (var dbRow in databaseManager.SelectAllNoneActive(false).OrderByDescending(lt => lt.StartDate).ToList())
                {
                    #region Remove Incomplete Instances

                    if (runDeleteMessageDataForMissingEvents)
                    {
                        // A failure here is logged and audited for this database, and the loop
                        // goes on with its remaining steps.
                        try
                        {
                            _log.Info($"{this.WorkItemName} Delete incomplete instances days={missingEventsDays}");

                            manager.DeleteMessageDataForMissingEvents(dbRow, biztalkLogAgents, missingEventsDays, logAuditHelper);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Exception occurred during database cleanup DeleteMessageDataForMissingEvents", ex);
                            this.auditManager.Save(logAuditHelper.CreateLog("Error during database cleanup DeleteMessageDataForMissingEvents: " + ex.Message, LogAuditStatus.Failure, LogAuditLevel.Error));
                        }

                        // Outside the inner try, so an exception from duplicate cleanup reaches
                        // the outer catch and stops the loop for all remaining databases.
                        CleanUpBizTalkLogAgentFlaws(eventManager, dbRow, logAuditHelper);
                    }

                    #endregion

                    #region Remove events

                    _log.Info("Start deleting old events and data");

                    eventManager.DeleteOldEventsAndData(dbRow, logAuditHelper);

                    _log.Info("Start deleting old events with no data or context");

                    List<LastDateTimeForTracked> lastDateTimeForTracked = null;
                    // Cached tracking dates are gathered only for databases whose EndDate lies
                    // within the last missingEventsDays days of local time. With missingEventsDays
                    // of 7, a database that ended 3 days ago gets a list, and one that ended 10
                    // days ago passes null.
                    if (runDeleteMessageDataForMissingEvents && dbRow.EndDate > DateTime.Now.AddDays(-missingEventsDays))
                    {
                        lastDateTimeForTracked = new List<LastDateTimeForTracked>();

                        foreach (var biztalkLogAgent in biztalkLogAgents)
                        {
                            var cacheKey = $"LastDateTimeForTracked_BizTalk_{biztalkLogAgent.LogAgentValueId}";
                            var cacheValue = _cache.Get<LastDateTimeForTracked>(cacheKey);

                            if (cacheValue != null)
                            {
                                var minDate = cacheValue.GetMinDateTime();
                                // An entry is kept only when its earliest tracked time is after
                                // this database's StartDate; a null minimum drops it.
                                if (minDate.HasValue && minDate > dbRow.StartDate)
                                {
                                    lastDateTimeForTracked.Add(cacheValue);
                                }        
                            }
                        }
                    }
                    eventManager.DeleteOldEventsWithNoDataAndContext(dbRow, logAuditHelper, lastDateTimeForTracked);

                    _log.Info("Successfully deleted old events and data");

                    #endregion

                    #region Clean up Log Audits

                    // Decided per database: only databases started more than daysToKeepLogAudits
                    // days ago (UTC) call DeleteLogAudits.
                    if (dbRow.StartDate < DateTime.UtcNow.AddDays(-daysToKeepLogAudits))
                    {
                        _log.Info($"Delete Log Audits older than days={daysToKeepLogAudits}.");

                        var removeCount = manager.DeleteLogAudits(dbRow, daysToKeepLogAudits, logAuditHelper);

                        _log.Info($"Removed {removeCount} Log Audits that was old");
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // A failure here ends the loop, so databases not yet reached are not processed in
                // this run.
                _log.Error("Exception occurred during database cleanup", ex);
                this.auditManager.Save(logAuditHelper.CreateLog("Error during database cleanup: " + ex.Message, LogAuditStatus.Failure, LogAuditLevel.Error));
            }
            finally
            {
                _log.Debug(this.WorkItemName + " is no longer required to run exclusively resume other threads");

                // Runs on every exit from the try, including the early return and error paths, so
                // Resume may be called on a work item that was never paused.
                maintenanceActiveDatabaseWorkItem.Resume();
                eventProcessingActiveDatabaseWorkItem.Resume();
            }
        }

        /// <summary>
        /// Duplicate cleanup is limited to databases whose EndDate falls within the last ten days
        /// in UTC: one that ended 4 days ago is cleaned, and one that ended 15 days ago is skipped.
        /// </summary>
        private void CleanUpBizTalkLogAgentFlaws(EventManager eventManager, LogDatabase logDatabase, LogAuditHelper logAuditHelper)
        {
            // Not important for archived databases
            if (logDatabase.EndDate > DateTime.UtcNow.AddDays(-10))
            {
                eventManager.DeleteDuplicatedDataAndContext(logDatabase, logAuditHelper);
            }
        }

        /// <summary>
        /// Returns the time left until now plus one hour, throwing TimeoutException once that time
        /// of day has passed. From 23:00 onward a flat hour is returned instead, since the deadline
        /// would cross midnight, where TimeOfDay wraps to zero. For example, now at 10:00 checked
        /// at 10:20 gives 40 minutes.
        /// </summary>
        private static TimeSpan GetMaxWaitTime(TimeSpan now)
        {
            if (now < TimeSpan.FromHours(23))
            {
                var maxWaitTime = now.Add(TimeSpan.FromHours(1) /* One hour should be more than enough */);
                if (DateTime.Now.TimeOfDay >= maxWaitTime)
                    throw new TimeoutException("Time to pause threads has reached it's max time");
                else
                    return maxWaitTime - DateTime.Now.TimeOfDay;
            }
            else
            {
                return TimeSpan.FromHours(1);
            }
        }
        #endregion Methods
    }
}
