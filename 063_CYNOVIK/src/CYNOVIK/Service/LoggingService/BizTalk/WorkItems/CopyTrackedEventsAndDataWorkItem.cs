/*
 * Work item that, for one log agent, copies tracked message data and then tracked events from
 * BizTalk. Each phase runs in batches and gets its own budget of about thirty seconds. Three
 * fields carry state between runs: the data start time, the missing-parts flag and the last
 * event-copy result. Known error messages are handled by doubling a batch limit, retrying events
 * in seconds, or stopping data copy until the next run. The limits are doubled on the LogAgent
 * object itself, and Core passes that same object to this agent's other work items.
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
using System.Diagnostics;

namespace CYNOVIK.Service.LoggingService.BizTalk.WorkItems
{
    class CopyTrackedEventsAndDataWorkItem : IMWorkItem
    {
        private readonly EventManager eventManager;
        private readonly MessageDataManager messageDataManager;

        private LogAgent _logAgent;
        private IServiceSettings _settings;

        /// <summary>
        /// Result of the previous event copy. It is passed back into the next call so copying
        /// continues from where it stopped. It is null until the first successful copy.
        /// </summary>
        private DTACopyTrackedEvents lastRun = null;

        /// <summary>
        /// Read from BizTalk on the first successful data copy, then reused unchanged on every
        /// later run.
        /// </summary>
        private DateTimeOffset? lastDateTimeForTrackedData = null;

        /// <summary>
        /// Set when BizTalk still lacks data parts for a message, and passed on the next copy call.
        /// It is cleared after any successful copy.
        /// </summary>
        private bool continueOnMissingParts = false;

        internal CopyTrackedEventsAndDataWorkItem(double interval, string currentUser, LogAgent logAgent,
            ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = string.Format("CopyTrackedEventsAndDataWorkItem({0})", logAgent.LogAgentValueId);

            _settings = settings;
            _logAgent = logAgent;

            eventManager = new EventManager(settings.ConnectionString, currentUser);
            messageDataManager = new MessageDataManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            string message;

            // Control the time spent in this function
            // To have better control to use a low PollingInterval without hurting.
            var stop = new Stopwatch();
            stop.Start();

            // When you have a larger data rows, there is a hughe chance more submitted context/data rows are beeing
            // inserted.
            var numberOfRowsToExpectDuringCopy = 0;
            // Slack that lets a batch that came back a little short of the limit still count as
            // full. With a limit of 500 or more the slack is 10, from 100 to 499 it is 5, and
            // below 100 it is 0.
            if (_logAgent.BizTalkLogAgent.MaxNumberOfDataRows >= 500) // The higher the number, the magic to expect stuff increase
                numberOfRowsToExpectDuringCopy = 10;
            else if (_logAgent.BizTalkLogAgent.MaxNumberOfDataRows >= 100)
                numberOfRowsToExpectDuringCopy = 5;

            var numberOfDataRows = 0;

            var auditHelper = new LogAuditHelper("Logging Service - BizTalk", "Copy tracked events and data worker");

            auditHelper.StartTimer();

            // Keeps copying while under 30 seconds and the last batch was about full. With a limit
            // of 500, a batch of 492 gives 492+10 ≥ 500 and the loop continues, while a batch of
            // 480 gives 490 and the loop stops.
            do
            {
                try
                {
                    if (lastDateTimeForTrackedData == null)
                        lastDateTimeForTrackedData = messageDataManager.GetLastFromBizTalk((int)_logAgent.LogAgentValueId);

                    // The stored offset is converted to a UTC DateTime for this call, unlike the
                    // retry item, which passes the offset itself.
                    numberOfDataRows = messageDataManager.CopyTrackedData(_logAgent.BizTalkLogAgent.MaxNumberOfDataRows,
                        (int)_logAgent.LogAgentValueId, ((DateTimeOffset)lastDateTimeForTrackedData).UtcDateTime, continueOnMissingParts);

                    continueOnMissingParts = false;
                }
                catch (Exception ex)
                {
                    // Do not know how to do other than to increase the amount of rows to copy
                    // this may happen when there is a lot of rows, and bulks beeing copied :)
                    if (ex.Message.Contains("Log_DTAGetTrackedData: FAILURE - All data that was selected was removed. Increase the MaxNumberOfCopiedDataRows system parameter!"))
                    {
                        // Log information and increase amount of MaxNumberOfDataRows with a bit
                        message = $"All data that was selected was removed. Automatically increase the MaxNumberOfDataRows with value {_logAgent.BizTalkLogAgent.MaxNumberOfDataRows} for Log Agent: '{_logAgent.Name}', LogAgentValueId: {_logAgent.LogAgentValueId}!";
                        LogWarning($"{auditHelper.CorrelationId} {message}");

                        auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Error, level: LogAuditLevel.Warning));

                        // The doubled limit lives only on the in-memory LogAgent. On a
                        // first-iteration failure with a limit of 500, the limit becomes 1000 and
                        // the row count stays 0. Since 0+10 < 1000, the loop ends and the next run
                        // uses 1000.
                        _logAgent.BizTalkLogAgent.MaxNumberOfDataRows =
                            _logAgent.BizTalkLogAgent.MaxNumberOfDataRows * 2;

                        message = $"New value for MaxNumberOfDataRows is now {_logAgent.BizTalkLogAgent.MaxNumberOfDataRows} for Log Agent: '{_logAgent.Name}', LogAgentValueId: {_logAgent.LogAgentValueId}";
                        LogInformation($"{auditHelper.CorrelationId} {message}");

                        auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Warning, level: LogAuditLevel.Informational));
                    }
                    else if (ex.Message.Contains(
                                 "Log_DTAGetTrackedData: FAILURE - Data Parts from BizTalk are missing in BizTalk tracking database for MessageUUID"))
                    {
                        // We must wait until data from BizTalk is loaded.
                        // It will continue automatically during next loop.
                        message = "Reached missing context/data row(s) wait and try again later";
                        LogInformation($"{auditHelper.CorrelationId} {message}");

                        // The break leaves the data phase at once and moves on to events. The flag
                        // makes the next run's first copy call continue.
                        continueOnMissingParts = true;

                        break;
                    }
                    else
                    {
                        // After other errors the loop condition is checked with the row count from
                        // the last successful batch, so a full earlier batch can still lead to
                        // another try.
                        message = $"Failed to copy/insert context/body row(s) from BizTalk to Gallerel, Log Agent: '{_logAgent.Name}', LogAgentValueId:{_logAgent.LogAgentValueId}";

                        LogError($"{auditHelper.CorrelationId} {message}", ex);

                        message = $"{message}, Exception: {ex}";

                        auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Error, level: LogAuditLevel.Error));
                    }
                }
            } while (stop.Elapsed.TotalSeconds <= 30
                     && numberOfDataRows + numberOfRowsToExpectDuringCopy >= _logAgent.BizTalkLogAgent.MaxNumberOfDataRows);

            // Restart time calculation for how much time we should spend in this Work Item
            stop.Restart();

            // The events phase gets a fresh 30-second budget after the restart above.
            do
            {
                // "millisecond" is the datediff unit. On overflow the copy is tried once more in
                // "second" units.
                try
                {
                    // Wee share run between runs
                    lastRun = eventManager.CopyTrackedEvents(_logAgent.BizTalkLogAgent.MaxNumberOfEvents,
                        "millisecond", (int)_logAgent.LogAgentValueId, lastRun);
                }
                catch (Exception ex)
                {
                    // Do not know how to do other than to increase the amount of rows to copy
                    // this may happen when there is a lot of rows, and bulks beeing copied :)
                    if (ex.Message.Contains(
                            "Log_DTACopyTrackedEvents: FAILURE - All data that was selected was removed. Increase the MaxNumberOfEvents system parameter!"))
                    {
                        // Log information and increase amount of MaxNumberOfDataRows with a bit
                        message = $"All events that was selected was removed. Automatically increase the MaxNumberOfEvents with value {_logAgent.BizTalkLogAgent.MaxNumberOfEvents} for Log Agent: '{_logAgent.Name}', LogAgentId: {_logAgent.LogAgentId}!";
                        LogWarning($"{auditHelper.CorrelationId} {message}");

                        auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Error, level: LogAuditLevel.Warning));

                        // After doubling, the previous InsertedEvents no longer equals the limit,
                        // so the loop ends and the next run uses the new value. For example, a
                        // limit of 1000 becomes 2000.
                        _logAgent.BizTalkLogAgent.MaxNumberOfEvents = _logAgent.BizTalkLogAgent.MaxNumberOfEvents * 2;

                        message = $"New value for MaxNumberOfEvents is now {_logAgent.BizTalkLogAgent.MaxNumberOfEvents} for Log Agent: '{_logAgent.Name}', LogAgentId: {_logAgent.LogAgentId}";

                        LogInformation($"{auditHelper.CorrelationId} {message}");

                        auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Warning, level: LogAuditLevel.Informational));
                    }
                    else if (ex.Message.Contains("The datediff function resulted in an overflow."))
                    {
                        message = "The datediff function for CopyTrackedEvents resulted in an overflow try again with second instead of millisecond";

                        LogWarning($"{auditHelper.CorrelationId} {message}", ex);

                        try
                        {
                            // Wee share run between runs
                            lastRun = eventManager.CopyTrackedEvents(_logAgent.BizTalkLogAgent.MaxNumberOfEvents,
                                "second", (int)_logAgent.LogAgentValueId, lastRun);
                        }
                        catch (Exception exx)
                        {
                            message = "Failure! Can not copy events from BizTalk to Gallerel";

                            LogError($"{auditHelper.CorrelationId} {message}", ex);

                            message = $"{message}, Exception: {exx}";

                            auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Error, level: LogAuditLevel.Error));
                        }
                    }
                    else
                    {
                        message = "Failed to copy/insert Events from BizTalk to Gallerel";

                        LogError($"{auditHelper.CorrelationId} {message}", ex);

                        message = $"{message}, Exception: {ex}";

                        auditManager.Save(auditHelper.CreateLog(message, status: LogAuditStatus.Error, level: LogAuditLevel.Error));
                    }
                }
            } while (stop.Elapsed.TotalSeconds <= 30 && lastRun != null &&
                     _logAgent.BizTalkLogAgent.MaxNumberOfEvents == lastRun.InsertedEvents);
        }
    }
}
