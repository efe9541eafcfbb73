/*
 * Copies late-inserted tracked data from BizTalk for one log agent. Each Run calls
 * RetryCopyTrackedData in batches of the agent's MaxNumberOfDataRows and passes the previous
 * result back in as the starting point. It repeats until a batch inserts nothing. The
 * lastTrackedData field keeps that position from one run to the next.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using VALRITO.Libraries.Service.Core;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Config;
using LazyCache;
using VALRITO.Libraries.Common.Cache;
using System;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Libraries.Model.Log;

namespace Gallerel.Service.LoggingService.BizTalk.WorkItems
{
    /// <summary>
    /// Worker that retries copying Tracked Data from BizTalk that was inserted late.
    /// </summary>
    /// <seealso cref="WorkItem" />
    internal class CopyTrackedDataRetryWorkItem : IMWorkItem
    {
        private readonly MessageDataManager messageDataManager;
        /// <summary>
        /// Result of the last successful retry batch. It starts as null and is handed back to
        /// RetryCopyTrackedData on the next call, including in later runs.
        /// </summary>
        private DTACopyTrackedData lastTrackedData;
        private bool continueOnMissingParts;
        private LogAgent _logAgent;
        private IServiceSettings _settings;

        internal CopyTrackedDataRetryWorkItem(double interval, string currentUser, LogAgent logAgent, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = $"CopyTrackedDataRetryWorkItem({logAgent.LogAgentValueId})";
            _settings = settings;
            _logAgent = logAgent;
            messageDataManager = new MessageDataManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            string infoMessage;

            var logAuditHelper = new LogAuditHelper("Logging Service - BizTalk", "Copy tracked data retry worker");
            logAuditHelper.StartTimer();

            try
            {
                // Check for failed data rows 
                infoMessage = $"Start retry to get tracked data that was inserted late in BizTalk, Log Agent Value Id: {_logAgent.LogAgentValueId}";
                LogInformation($"{logAuditHelper.CorrelationId} {infoMessage}", null);

                // Loops while batches insert rows, e.g. 500, 500, 37, 0 stops after the fourth
                // call. Unlike the main copy worker, there is no time limit.
                do
                {
                    lastTrackedData = messageDataManager.RetryCopyTrackedData(_logAgent.BizTalkLogAgent.MaxNumberOfDataRows, (int)_logAgent.LogAgentValueId, lastTrackedData, continueOnMissingParts);

                    infoMessage = $"Found {lastTrackedData.InsertedRows} rows of tracked data to copy from BizTalk in a retry attempt";
                    LogInformation($"{logAuditHelper.CorrelationId} {infoMessage}", null);
                }
                while (lastTrackedData.InsertedRows > 0);
            }
            catch (Exception ex)
            {
                // A failure ends this run without touching lastTrackedData, so the next run, every
                // 10 minutes as set in Core, resumes from the last successful batch.
                infoMessage = "Failed on retry to copy data from BizTalk to Gallerel";
                LogError($"{logAuditHelper.CorrelationId} {infoMessage}", ex);

                infoMessage = $"{infoMessage}, Exception: {ex.ToString()}";
                auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Failure, LogAuditLevel.Error));
            }
        }
    }
}
