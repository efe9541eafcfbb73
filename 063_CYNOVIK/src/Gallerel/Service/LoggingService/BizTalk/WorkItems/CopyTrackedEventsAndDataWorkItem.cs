/*
 * Copies tracked data and then tracked events from BizTalk for one log agent on each timer run.
 * Each phase runs in batches for up to about 30 seconds and continues while the last batch looked
 * full. The previous batch result is kept in a field and passed back as the resume position. Known
 * stored-procedure failures are recognised by message text: a batch whose rows were all removed
 * doubles the batch size, missing data parts postpone the data phase, and a datediff overflow
 * retries events at second precision. After each successful batch, a cache entry per agent value
 * id records the last copied timestamps.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using VALRITO.Libraries.Service.Core;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Config;
using Stopwatch = System.Diagnostics.Stopwatch;
using LazyCache;
using VALRITO.Libraries.Common.Cache;
using System;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Libraries.Model.Log;

namespace Gallerel.Service.LoggingService.BizTalk.WorkItems
{
    /// <summary>
    /// Worker that is used to copy Tracked Events and Data from BizTalk to Int Managed.
    /// </summary>
    /// <seealso cref="WorkItem" />
    internal class CopyTrackedEventsAndDataWorkItem : IMWorkItem
    {
        private readonly EventManager eventManager;
        private readonly MessageDataManager messageDataManager;
        private LogAgent _logAgent;
        private IServiceSettings _settings;
        private IAppCache _cache;
        /// <summary>
        /// Previous results of CopyTrackedEvents and CopyTrackedData. They start as null and
        /// persist across runs as the resume position for the next call.
        /// </summary>
        private DTACopyTrackedEvents lastEvents;
        private DTACopyTrackedData lastData;
        /// <summary>
        /// Set when BizTalk reported missing data parts. It is passed to the next CopyTrackedData
        /// call, which may be in a later run, and is cleared after a successful call.
        /// </summary>
        private bool continueOnMissingParts;

        internal CopyTrackedEventsAndDataWorkItem(double interval, string currentUser, LogAgent logAgent, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = $"CopyTrackedEventsAndDataWorkItem({logAgent.LogAgentValueId})";
            _settings = settings;
            // The cache comes from the shared cache manager for this connection string, and
            // SetLastTrackedEvent and SetLastTrackedData write to it.
            _cache = new CachingService(CacheManager.Instance.GetCache(_settings.ConnectionString));
            _logAgent = logAgent;
            eventManager = new EventManager(settings.ConnectionString, currentUser);
            messageDataManager = new MessageDataManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            string infoMessage;

            // Used for stopwatch of copy data
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // If to be late, check to run two batches
            var maxNumberOfLateDataRows = 0;
            // The allowance lets a nearly full batch still count as full. With 500 rows it is 10,
            // with 100 to 499 it is 5, and below 100 it is 0.
            if (_logAgent.BizTalkLogAgent.MaxNumberOfDataRows >= 500)
                maxNumberOfLateDataRows = 10;
            else if (_logAgent.BizTalkLogAgent.MaxNumberOfDataRows >= 100)
                maxNumberOfLateDataRows = 5;

            var logAuditHelper = new LogAuditHelper("Logging Service - BizTalk", "Copy tracked events and data worker");
            logAuditHelper.StartTimer();

            // The loop continues while under 30 seconds and inserted rows plus the allowance reach
            // the batch size. With a batch size of 500: 492 inserted gives 502, so it loops again,
            // while 480 gives 490, so it stops. A failed call leaves lastData unchanged, so the
            // condition is judged on the previous batch.
            do
            {
                try
                {
                    lastData = messageDataManager.CopyTrackedData(_logAgent.BizTalkLogAgent.MaxNumberOfDataRows, (int)_logAgent.LogAgentValueId, lastData, continueOnMissingParts);
                    SetLastTrackedData();
                    // Reached only after a successful copy, so the missing-parts flag is used for
                    // exactly one successful call.
                    continueOnMissingParts = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("Log_DTAGetTrackedData: FAILURE - All data that was selected was removed. Increase the MaxNumberOfCopiedDataRows system parameter!"))
                    {
                        infoMessage = $"All data that was selected was removed. Automatically increasing the MaxNumberOfDataRows with value {_logAgent.BizTalkLogAgent.MaxNumberOfDataRows} for Log Agent: '{_logAgent.Name}', LogAgentValueId: {_logAgent.LogAgentValueId}!";
                        LogWarning($"{logAuditHelper.CorrelationId} {infoMessage}", null);
                        auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Failure, LogAuditLevel.Warning));

                        // The doubled batch size applies to later calls. For example, after a full
                        // batch of 100 it becomes 200, and 100 + 5 < 200 ends the loop.
                        _logAgent.BizTalkLogAgent.MaxNumberOfDataRows = _logAgent.BizTalkLogAgent.MaxNumberOfDataRows * 2;

                        infoMessage = $"New value for MaxNumberOfDataRows is now {_logAgent.BizTalkLogAgent.MaxNumberOfDataRows} for Log Agent: '{_logAgent.Name}', LogAgentValueId: {_logAgent.LogAgentValueId}";
                        LogInformation($"{logAuditHelper.CorrelationId} {infoMessage}", null);
                        auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Success, LogAuditLevel.Info));
                    }
                    else if ( ex.Message.Contains("Log_DTAGetTrackedData: FAILURE - Data Parts from BizTalk are missing in BizTalk tracking database for MessageUUID"))
                    {
                        infoMessage = $"Reached missing context/data row(s) wait and try again later";
                        LogInformation($"{logAuditHelper.CorrelationId} {infoMessage}", null);
                        // The break leaves the data phase at once, but the events phase below
                        // still runs in this run.
                        continueOnMissingParts = true;
                        break;
                    }
                    else
                    {
                        // Other errors are logged and audited. If the last good batch was full,
                        // the loop repeats the same call until the 30 seconds are used up.
                        infoMessage = $"Failed to copy/insert context/body row(s) from BizTalk to Gallerel, Log Agent: '{_logAgent.Name}', LogAgentValueId:{_logAgent.LogAgentValueId}";
                        LogError($"{logAuditHelper.CorrelationId} {infoMessage}", ex);
                        infoMessage = infoMessage + ", Exception: " + ex.ToString();
                        auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Failure, LogAuditLevel.Error));
                    }
                }
            } while (sw.Elapsed.TotalSeconds <= 30 && lastData != null && (lastData.InsertedRows + maxNumberOfLateDataRows) >= _logAgent.BizTalkLogAgent.MaxNumberOfDataRows);

            // The events phase gets its own 30-second budget, independent of how long the data
            // phase took.
            sw.Restart(); // Restart sw to work with Events

            do
            {
                try
                {
                    // Events are first requested with millisecond precision. The overflow branch
                    // below retries once with second precision.
                    lastEvents = eventManager.CopyTrackedEvents(_logAgent.BizTalkLogAgent.MaxNumberOfEvents, "millisecond", (int)_logAgent.LogAgentValueId, lastEvents);
                    SetLastTrackedEvent();
                }
                catch (Exception sqlEx)
                {
                    if (sqlEx.Message.Contains("Log_DTACopyTrackedEvents: FAILURE - All data that was selected was removed. Increase the MaxNumberOfEvents system parameter!"))
                    {
                        infoMessage = $"All events that was selected was removed. Automatically increase the MaxNumberOfEvents with value {_logAgent.BizTalkLogAgent.MaxNumberOfEvents} for Log Agent: '{_logAgent.Name}', LogAgentId: {_logAgent.LogAgentId}!";
                        LogWarning($"{logAuditHelper.CorrelationId} {infoMessage}", null);
                        auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Failure, LogAuditLevel.Warning));

                        // The doubled event batch size applies to later calls. Because the loop
                        // continues only when inserted events exactly equal the batch size,
                        // doubling normally ends the loop.
                        _logAgent.BizTalkLogAgent.MaxNumberOfEvents = _logAgent.BizTalkLogAgent.MaxNumberOfEvents * 2;

                        infoMessage = $"New value for MaxNumberOfEvents is now {_logAgent.BizTalkLogAgent.MaxNumberOfEvents} for Log Agent: '{_logAgent.Name}', LogAgentId: {_logAgent.LogAgentId}";
                        LogInformation($"{logAuditHelper.CorrelationId} {infoMessage}", null);
                        auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Success, LogAuditLevel.Info));
                    }
                    else if (sqlEx.Message.Contains("The datediff function resulted in an overflow."))
                    {
                        infoMessage = "The datediff function for Log_DTACopyTrackedEvents resulted in an overflow, retrying again with 'second' instead of 'millisecond'";
                        LogWarning($"{logAuditHelper.CorrelationId} {infoMessage}", sqlEx);

                        try
                        {
                            // The second-precision retry is made only once per failure. If it also
                            // fails, the error is audited and the loop condition is checked
                            // against the last successful batch.
                            lastEvents = eventManager.CopyTrackedEvents(_logAgent.BizTalkLogAgent.MaxNumberOfEvents, "second", (int)_logAgent.LogAgentValueId, lastEvents);
                            SetLastTrackedEvent();
                        }
                        catch (Exception ex)
                        {
                            infoMessage = "Failure! Can not copy events from BizTalk to Gallerel";
                            LogError($"{logAuditHelper.CorrelationId} {infoMessage}", ex);

                            infoMessage = infoMessage + ", Exception: " + ex.ToString();
                            auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Failure, LogAuditLevel.Error));
                        }
                    }
                    else
                    {
                        infoMessage = "Failed to copy/insert Events from BizTalk to Gallerel";
                        LogError($"{logAuditHelper.CorrelationId} {infoMessage}", sqlEx);

                        infoMessage = infoMessage + ", Exception: " + sqlEx.ToString();
                        auditManager.Save(logAuditHelper.CreateLog(infoMessage, LogAuditStatus.Failure, LogAuditLevel.Error));
                    }
                }
            } while (sw.Elapsed.TotalSeconds <= 30 && (lastEvents != null && _logAgent.BizTalkLogAgent.MaxNumberOfEvents == lastEvents.InsertedEvents));
        }

        /// <summary>
        /// Reads, updates and rewrites a per-agent cache entry that is shared with
        /// SetLastTrackedData. It creates the entry when absent, changes only the event fields, and
        /// so keeps the data timestamp already stored.
        /// </summary>
        private void SetLastTrackedEvent()
        {
            string key = "LastDateTimeForTracked_BizTalk_" + this._logAgent.LogAgentValueId;
            LastDateTimeForTracked obj = this._cache.Get<LastDateTimeForTracked>(key);
            if (obj == null)
                obj = new LastDateTimeForTracked()
                {
                    LogAgentValueId = this._logAgent.LogAgentValueId
                };
            // A batch without a LastCreated value leaves the stored event timestamp and sequence
            // number as they were, but the entry is still rewritten.
            if (this.lastEvents.LastCreated.HasValue)
            {
                obj.LastDateTimeUtcForTrackedEvent = this.lastEvents.LastCreated;
                obj.LastServiceInstanceSequenceNoEvent = this.lastEvents.LastServiceInstanceSequenceNo;
            }
            // Rewritten with a 365-day lifetime on every successful batch.
            this._cache.Add<LastDateTimeForTracked>(key, obj, TimeSpan.FromDays(365.0));
        }

        /// <summary>
        /// Same cache entry as SetLastTrackedEvent, keyed by LogAgentValueId, but only the
        /// tracked-data timestamp is changed here.
        /// </summary>
        private void SetLastTrackedData()
        {
            string key = "LastDateTimeForTracked_BizTalk_" + this._logAgent.LogAgentValueId;
            LastDateTimeForTracked obj = this._cache.Get<LastDateTimeForTracked>(key);
            if (obj == null)
                obj = new LastDateTimeForTracked()
                {
                    LogAgentValueId = this._logAgent.LogAgentValueId
                };
            if (this.lastData.LastLogDateTime.HasValue)
                obj.LastDateTimeUtcForTrackedData = this.lastData.LastLogDateTime;
            this._cache.Add<LastDateTimeForTracked>(key, obj, TimeSpan.FromDays(365.0));
        }
    }
}
