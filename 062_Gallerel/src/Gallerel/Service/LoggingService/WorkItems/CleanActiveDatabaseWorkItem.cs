/*
 * Runs a periodic cleanup pass over the active log database while the
 * MaintenanceActiveDatabaseWorkItem and EventProcessingActiveDatabaseWorkItem instances are held
 * paused. Run pauses each one in turn and waits on its HasPaused handle within a one-hour window
 * from GetMaxWaitTime. It then deletes incomplete message data, old events, events with no data or
 * context, duplicates and old log audits. It resumes both work items in its finally block. The
 * BizTalk-specific steps run only when some active log agent has an active BizTalkLogAgent.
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
using DateTimeHelper = VALRITO.Libraries.Common.Time.DateTimeHelper;
using LazyCache;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Class CleanActiveDatabaseWorkItem.
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    internal class CleanActiveDatabaseWorkItem : IMWorkItem
    {
        #region Member Variables

        private readonly int missingEventsDays;
        /// <summary>
        /// Both day counts are filled through out parameters of CleanHelper.GetSystemParameters in
        /// the constructor, so a changed system parameter is only seen by a newly built instance.
        /// </summary>
        private readonly int daysToKeepLogAudits;
        private readonly VALRITO.Libraries.Service.Contracts.IServiceSettings _settings;

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(nameof(CleanActiveDatabaseWorkItem));

        /// <summary>
        /// Built over the CacheManager cache for this connection string; Run only reads
        /// LastDateTimeForTracked entries from it.
        /// </summary>
        private IAppCache _cache;

        #endregion

        #region Constructors

        internal CleanActiveDatabaseWorkItem(double interval, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings) :
            base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "CleanActiveDatabaseWorkItem";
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
            WorkItem maintenanceActiveDatabaseWorkItem = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(MaintenanceActiveDatabaseWorkItem)).Single();
            // Single throws unless exactly one work item of each type is registered; these lookups
            // sit outside the try, so such an exception leaves Run before anything is paused or
            // resumed.
            WorkItem eventProcessingActiveDatabaseWorkItem = this.workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(EventProcessingActiveDatabaseWorkItem)).Single();

            try
            {
                #region Pause all LogDatabase work items

                // Captured once so both pause waits share one deadline of this time plus one hour;
                // the database lookup and manager setup below already count against it.
                TimeSpan now = DateTime.Now.TimeOfDay;

                LogDatabase activeLogDatabase =
                    new LogDatabasesManager(_settings.ConnectionString, this.CurrentUser).SelectActiveLogDatabase();

                logAuditHelper.StartTimer();

                MessageDataManager manager = new MessageDataManager(_settings.ConnectionString, this.CurrentUser);

                EventManager eventManager = new EventManager(_settings.ConnectionString, this.CurrentUser);

                // Returning here still passes through finally, which calls Resume on both work
                // items.
                if (maintenanceActiveDatabaseWorkItem.State == WorkItemState.Stopped)
                {
                    return;
                }
                maintenanceActiveDatabaseWorkItem.Pause();
                // The WaitOne result isn't checked, so cleanup proceeds even if the handle wasn't
                // set in time; once the hour has passed, GetMaxWaitTime throws TimeoutException
                // instead, which the outer catch logs and audits.
                maintenanceActiveDatabaseWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                eventProcessingActiveDatabaseWorkItem.Pause();
                eventProcessingActiveDatabaseWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                _log.Debug(this.WorkItemName + " is running");

                #endregion

                List<LogAgent> biztalkLogAgents = null;
                bool runDeleteMessageDataForMissingEvents = false;
                #region Remove Incomplete Instances

                // Errors here are logged and audited without stopping later steps. If GetAllActive
                // throws, the flag stays false and every BizTalk step below is skipped. If only
                // the delete throws, the flag is already true.
                try
                {
                    biztalkLogAgents = new LogAgentManager(_settings.ConnectionString, this.CurrentUser)
                        .GetAllActive()
                        .Where(la => la.BizTalkLogAgent != null && la.BizTalkLogAgent.IsActive)
                        .ToList();

                    runDeleteMessageDataForMissingEvents = biztalkLogAgents.Count > 0;

                    if (runDeleteMessageDataForMissingEvents)
                    {
                        _log.Info($"{this.WorkItemName} Delete incomplete instances days={missingEventsDays}");

                        manager.DeleteMessageDataForMissingEvents(activeLogDatabase, biztalkLogAgents , missingEventsDays, logAuditHelper);
                    }

                }
                catch (Exception ex)
                {
                    _log.Error("Exception occurred during database cleanup DeleteMessageDataForMissingEvents", ex);
                    this.auditManager.Save(logAuditHelper.CreateLog("Error during database cleanup DeleteMessageDataForMissingEvents: " + ex.Message, LogAuditStatus.Failure, LogAuditLevel.Error));
                }
                #endregion

                #region Remove events

                _log.Info("Start deleting old events and data");

                eventManager.DeleteOldEventsAndData(activeLogDatabase, logAuditHelper);

                _log.Info("Start deleting old events with no data or context");

                // Stays null when there are no BizTalk agents, otherwise becomes a possibly empty
                // list; DeleteOldEventsWithNoDataAndContext receives whichever applies.
                List<LastDateTimeForTracked> lastDateTimeForTracked = null;
                if (runDeleteMessageDataForMissingEvents)
                {
                    lastDateTimeForTracked = new List<LastDateTimeForTracked>();

                    foreach (var biztalkLogAgent in biztalkLogAgents)
                    {
                        var cacheKey = $"LastDateTimeForTracked_BizTalk_{biztalkLogAgent.LogAgentValueId}";
                        var cacheValue = _cache.Get<LastDateTimeForTracked>(cacheKey);

                        if (cacheValue != null)
                        {
                            var minDate = cacheValue.GetMinDateTime();
                            // A cache entry is kept only if its earliest tracked time is after the
                            // active database's StartDate; a null minimum, or one at or before
                            // StartDate, is dropped.
                            if (minDate.HasValue && minDate > activeLogDatabase.StartDate)
                            {
                                lastDateTimeForTracked.Add(cacheValue);
                            }
                        }
                    }
                }
                eventManager.DeleteOldEventsWithNoDataAndContext(activeLogDatabase, logAuditHelper, lastDateTimeForTracked);

                if (runDeleteMessageDataForMissingEvents)
                {
                    CleanUpBizTalkLogAgentFlaws(eventManager, activeLogDatabase, logAuditHelper);
                }

                _log.Info("Successfully deleted old events and data");

                #endregion

                #region Clean up Log Audits

                // With daysToKeepLogAudits of 30, a database started 40 days ago (UTC) has its
                // audits pruned, while one started 10 days ago is skipped.
                if (activeLogDatabase.StartDate < DateTime.UtcNow.AddDays(-daysToKeepLogAudits))
                {
                    _log.Info($"Delete Log Audits older than days={daysToKeepLogAudits}.");

                    var removeCount = manager.DeleteLogAudits(activeLogDatabase, daysToKeepLogAudits, logAuditHelper);

                    _log.Info($"Removed {removeCount} Log Audits that was old");
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Any exception above, including a TimeoutException from GetMaxWaitTime, skips the
                // remaining steps and is saved as a failure audit entry.
                _log.Error("Exception occurred during database cleanup", ex);
                this.auditManager.Save(logAuditHelper.CreateLog("Error during database cleanup: " + ex.Message, LogAuditStatus.Failure, LogAuditLevel.Error));
            }
            finally
            {
                _log.Debug(this.WorkItemName + " is no longer required to run exclusively resume other threads");

                // Runs on every exit from the try, so Resume is called even on work items that
                // were never paused.
                maintenanceActiveDatabaseWorkItem.Resume();
                eventProcessingActiveDatabaseWorkItem.Resume();
            }
        }

        private void CleanUpBizTalkLogAgentFlaws(EventManager eventManager, LogDatabase logDatabase, LogAuditHelper logAuditHelper)
        {
            eventManager.DeleteDuplicatedDataAndContext(logDatabase, logAuditHelper);
        }

        /// <summary>
        /// Returns the time left until a deadline of now plus one hour within the same day. For now
        /// at 22:30 the deadline is 23:30: a call at 22:50 returns 40 minutes, and a call at 23:30
        /// or later throws TimeoutException. From 23:00 onward the deadline would cross midnight,
        /// where TimeOfDay wraps to zero, so a flat hour is returned on each call.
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
