/*
 * Work item that, for one log agent, copies tracked data that reached BizTalk late. It reads a
 * starting timestamp from BizTalk once, on its first successful read, and keeps it for the life of
 * the item. Each run then asks for batches from that point until a batch returns no rows. Failures
 * are logged and audited, and the next scheduled run tries again.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using VALRITO.Libraries.Service.Contracts;
using System;

namespace CYNOVIK.Service.LoggingService.BizTalk.WorkItems
{
    class CopyTrackedDataRetryWorkItem : IMWorkItem
    {
        private readonly MessageDataManager messageDataManager;

        /// <summary>
        /// Null until the first successful read. It is never moved forward afterwards, so every run
        /// retries from the same point.
        /// </summary>
        private DateTimeOffset? lastDateTimeForTrackedData = null;

        private bool continueOnMissingParts = false;

        private LogAgent _logAgent;
        private IServiceSettings _settings;

        internal CopyTrackedDataRetryWorkItem(double interval, string currentUser, LogAgent logAgent,
            ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = string.Format("CopyTrackedDataRetryWorkItem({0})", logAgent.LogAgentValueId);

            _settings = settings;
            _logAgent = logAgent;

            messageDataManager = new MessageDataManager(settings.ConnectionString, currentUser);
        }



        protected override void Run()
        {
            string message;

            var auditHelper = new LogAuditHelper("Logging Service - BizTalk", "Copy tracked data retry worker");

            auditHelper.StartTimer();

            try
            {
                // Get last DateTimeOffset when PollingInterval is expiered and no more tracked data is coming :)

                message = $"Start retry to get tracked data that was inserted late in BizTalk, Log Agent Value Id: {_logAgent.LogAgentValueId}";

                LogInformation($"{auditHelper.CorrelationId} {message}");

                // If this read throws, the field stays null and the next run tries again.
                if (lastDateTimeForTrackedData == null)
                    lastDateTimeForTrackedData = messageDataManager.GetLastFromBizTalk((int)_logAgent.LogAgentValueId);

                int numberOfDataRows;

                // Repeats while batches keep returning rows. Unlike the copy work item, this loop
                // has no time limit.
                do
                {
                    numberOfDataRows = messageDataManager.RetryCopyTrackedData(_logAgent.BizTalkLogAgent.MaxNumberOfDataRows,
                        (int)_logAgent.LogAgentValueId, (DateTimeOffset)lastDateTimeForTrackedData, continueOnMissingParts);

                    message = $"Found {numberOfDataRows} rows of tracked data to copy from BizTalk in a retry attempt";

                    LogInformation($"{auditHelper.CorrelationId} {message}");

                } while (numberOfDataRows > 0);
            }  
            catch (Exception ex)
            {
                message = $"Failed on retry to copy data from BizTalk to Gallerel";

                LogError($"{auditHelper.CorrelationId} {message}", ex);

                message = $"{message}, Exception: {ex}";

                // An error ends the current run only; the timestamp already read is kept for the
                // next run.
                auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Error, level: LogAuditLevel.Error));
            }
        }
    }
}
