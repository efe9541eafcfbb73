/*
 * Runs a periodic cleanup of logged message data, events and log audits while every other work
 * item is paused. The constructor reads two day counts from system parameters and throws if either
 * is not an integer. Run asks the work item controller to pause all other items, then deletes in
 * order: message data for missing events, old events, events with no data or context, and log
 * audits. It resumes the others in a finally block, and each failure is written both to the
 * service log and as a failure audit.
 */
using System;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Cleanup old data
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    internal class DatabaseCleanupWorkItem : IMWorkItem
    {
        readonly MessageDataManager messageDataManager;

        /// <summary>
        /// Age in days passed to the missing-events delete. It is parsed once at construction, so a
        /// changed system parameter takes effect only when the work item is created again.
        /// </summary>
        readonly int missingEventsDays;
        /// <summary>
        /// Age in days for deleting log audits, also fixed at construction.
        /// </summary>
        readonly int daysToKeepLogAudits;
        IServiceSettings _settings;

        internal DatabaseCleanupWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "DatabaseCleanupWorkItem";
            _settings = settings;

            var missingEventsDaysStr = systemParameterManager.GetByKey(SystemParameterKeys.MissingEventsDays).Value;
            var daysToKeepLogAuditsStr = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepLogAudits).Value;

            // A value that int.TryParse rejects, such as "7d", makes construction throw
            // ArgumentException, so the work item is not created.
            if (!int.TryParse(missingEventsDaysStr, out this.missingEventsDays))
            {
                throw new ArgumentException("MissingEventsDays is not a valid int");
            }

            if (!int.TryParse(daysToKeepLogAuditsStr, out this.daysToKeepLogAudits))
            {
                throw new ArgumentException("DaysToKeepLogAudits is not a valid int");
            }

            this.messageDataManager = new MessageDataManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            // Returns before any pause request, so an invalid serial key leaves the other work
            // items running.
            if (this.IsSerialKeyValid == false) return;

            var logAuditHelper = new LogAuditHelper("Logging Service", "Database Cleanup Worker", null);

            try
            {
                logAuditHelper.StartTimer();

                string logMessage = String.Empty;
                EventManager eventManager = new EventManager(_settings.ConnectionString, this.CurrentUser);

                // --------------------------------
                // Make sure we don't interfer with database cleanup 
                // and other processing threads
                // --------------------------------
                LogDebug(String.Format("{0} is requesting to run exclusively pause {1} threads", this.WorkItemName, workItemController.PauseEvent.CurrentCount-1));

                // Blocks the other work items for up to one hour; the finally block below undoes
                // this whether the cleanup succeeds or throws.
                workItemController.PauseAllExcept(this, new TimeSpan(1, 0, 0));

                LogDebug(String.Format("{0} is running", this.WorkItemName));

                LogInformation(String.Format("{0} Delete incomplete instances days={1}.", this.WorkItemName, missingEventsDays));

                // This step has its own catch, so a failure here is audited and the later deletes
                // still run. A failure in any later step goes to the outer catch and skips
                // whatever follows it.
                try
                {
                    messageDataManager.DeleteMessageDataForMissingEvents(this.missingEventsDays, logAuditHelper);
                }
                catch (Exception ex)
                {
                    LogError(String.Format("{0} Exception occurred during database cleanup DeleteMessageDataForMissingEvents.", this.WorkItemName), ex);
                    auditManager.Save(logAuditHelper.CreateLog(String.Format("Error during database cleanup DeleteMessageDataForMissingEvents: {0}", ex.Message), LogAuditStatus.Failure, LogAuditLevel.Error));
                }

                LogInformation(String.Format("{0} Start deleting old events and data.", this.WorkItemName));

                eventManager.DeleteOldEventsAndData(logAuditHelper);

                LogInformation(String.Format("{0} Start deleting old events with no data or context.", this.WorkItemName));

                eventManager.DeleteOldEventsWithNoDataAndContext(logAuditHelper);

                LogInformation(String.Format("{0} Successfully deleted old events and data.", this.WorkItemName));

                LogInformation(String.Format("{0} Delete LogAudits older than days={1}.", this.WorkItemName, daysToKeepLogAudits));

                // Returns the number of rows removed, which is logged below.
                int logAuditsDeleted = messageDataManager.DeleteLogAudits(this.daysToKeepLogAudits, logAuditHelper);

                LogInformation(String.Format("{0} Removed {1} rows.", this.WorkItemName, logAuditsDeleted));
            }
            catch (Exception ex)
            {
                LogError(String.Format("{0} Exception occurred during database cleanup.", this.WorkItemName), ex);
                auditManager.Save(logAuditHelper.CreateLog(String.Format("Error during database cleanup: {0}", ex.Message), LogAuditStatus.Failure, LogAuditLevel.Error));
            }
            finally
            {
                LogDebug(String.Format("{0} is no longer required to run exclusively resume other threads", this.WorkItemName));
                // Runs after PauseAllExcept on the way out of the try, so an exception in any step
                // still resumes the other work items.
                workItemController.ResumeAllExcept(this);
            }
        }
    }
}
