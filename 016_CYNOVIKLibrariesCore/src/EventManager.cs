/*
 * Stores and maintains logged events, mostly by passing calls straight to one Events data context
 * built from the connection string and user. The three cleanup methods first check the target log
 * database through a new LogDatabasesManager and skip it if it is unavailable or read-only. They
 * catch their own errors, write them to log4net and save a failure audit record, so they never
 * throw to the caller. UpdateProcessedEvent adds a comment after the update saying which default
 * context properties caused changes, and CountAll adds up counts across all log databases selected
 * for a time range.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Libraries.Model.Log;
using log4net;

namespace CYNOVIK.Libraries.Core
{
    public class EventManager
    {
        /// <summary>
        /// Data context that nearly every method delegates to; it is created once per manager and
        /// reused.
        /// </summary>
        private readonly Events _eventsContext;
        private readonly string _connectionString;
        private readonly string _domainUser;
        /// <summary>
        /// Used only by the cleanup methods to record their failures as audit entries.
        /// </summary>
        private readonly AuditManager _auditManager;

        /// <summary>
        /// One log4net logger shared by all instances; it is written only from the cleanup catch
        /// blocks.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger("MessageDataManager");

        public EventManager(string connectionString, string domainUser)
        {
            _connectionString = connectionString;
            _domainUser = domainUser;
            _eventsContext = new Events(connectionString, domainUser);
            _auditManager = new AuditManager(connectionString, domainUser);
        }

        /// <summary>
        /// Pure pass-through; the previous run's result goes in and the new result comes back, so
        /// the caller carries the state from one run to the next.
        /// </summary>
        public DTACopyTrackedEvents CopyTrackedEvents(int maxNumberOfCopiedEventRows, string dateDiffUnit, int bizTalkLogAgentValueId, DTACopyTrackedEvents lastRun)
        {
            return _eventsContext.CopyTrackedEvents(maxNumberOfCopiedEventRows, dateDiffUnit, bizTalkLogAgentValueId, lastRun);
        }
        
        /// <summary>
        /// Swallows any exception: the error goes to log4net and to the audit trail under the
        /// helper's correlation id, and the method returns normally.
        /// </summary>
        public void DeleteOldEventsAndData(LogDatabase logDatabase, LogAuditHelper logAuditHelper)
        {
            var logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);
            try
            {
                // Returns silently for a database that is unavailable or read-only, so deleting is
                // never attempted there.
                if (!logDatabasesManager.IsAvailable(logDatabase) || logDatabase.IsReadOnly) return;
                _eventsContext.DeleteOldEventsAndData(logDatabase.Server, logDatabase.Database, (Guid)logAuditHelper.CorrelationId);

            }
            catch (Exception ex)
            {
                var message = "There is a problem to Delete old events and data in the Log Database: " + logDatabase.DatabaseOnServerToString();
                log.Error(message, ex);
                // The exception text is added only to the audit copy, because the log4net call
                // above already received the full exception object.
                message += ". Error: " + ex.Message;

                _auditManager.Save(logAuditHelper.CreateLog(message,LogAuditStatus.Failure, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// Same guard and error handling as DeleteOldEventsAndData; the tracked BizTalk date list
        /// goes unchanged to the data context.
        /// </summary>
        public void DeleteOldEventsWithNoDataAndContext(LogDatabase logDatabase, LogAuditHelper logAuditHelper, List<LastDateTimeForTracked> lastDateTimeForTrackedBizTalk)
        {
            var logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);
            try
            {
                if (!logDatabasesManager.IsAvailable(logDatabase) || logDatabase.IsReadOnly) return;
                _eventsContext.DeleteOldEventsWithNoDataAndContext(logDatabase.Server, logDatabase.Database, lastDateTimeForTrackedBizTalk, (Guid)logAuditHelper.CorrelationId);
            }
            catch (Exception ex)
            {
                var message = "Problem to Delete old events with no data or context in database " + logDatabase.Database + " on server " + logDatabase.Server;
                log.Error(message, ex);
                message += ". Error: " + ex.Message;
                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// Same guard and error handling as the other cleanup methods, here for removing duplicated
        /// data and context.
        /// </summary>
        public void DeleteDuplicatedDataAndContext(LogDatabase logDatabase, LogAuditHelper logAuditHelper)
        {
            var logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);
            try
            {
                if (!logDatabasesManager.IsAvailable(logDatabase) || logDatabase.IsReadOnly) return;
                _eventsContext.DeleteDuplicatedDataAndContext(logDatabase.Server, logDatabase.Database, (Guid)logAuditHelper.CorrelationId);
            }
            catch (Exception ex)
            {
                var message = "Problem to Delete duplicated data or context in database " + logDatabase.Database + " on server " + logDatabase.Server;
                log.Error(message, ex);
                message += ". Error: " + ex.Message;
                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
            }
        }

        public int ReindexMessageType(int messageTypeId, LogDatabase logDatabase, DateTime? fromDate, DateTime? toDate, Guid correlationId)
        {
            return _eventsContext.ReindexMessageType(messageTypeId, logDatabase, fromDate, toDate, correlationId);
        }

        public int ReindexEvent(Guid eventId, LogDatabase logDatabase, Guid correlationId)
        {
            return _eventsContext.ReindexEvent(eventId, logDatabase, correlationId);
        }

        public void DeleteEvents(List<EventItem> eventItem, Guid correlationId)
        {
            _eventsContext.DeleteEvents(eventItem, correlationId);
        }

        public int GetNumberOfUnprocessed(int messageTypeId, LogDatabase logDatabase)
        {
            return _eventsContext.SelectNumberOfUnprocessed(messageTypeId, logDatabase);
        }

        /// <summary>
        /// The event row is updated before any comment is built, so a failed update throws before a
        /// comment can be written.
        /// </summary>
        public void UpdateProcessedEvent(EventToProcess eventToProcess, DefaultContextPropertyValues defaultContextPropertyValues)
        {
            var commentText = string.Empty;
                
            _eventsContext.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);

            // Each changed property adds its own sentence. For example, a LogStatus of 3 and a
            // LogText of "Retry" give one comment with both sentences.
            if (defaultContextPropertyValues.LogStatus != null)
            {
                commentText += $"The LogStatus changed since the ExtendedProperties/1.0#LogStatus is set to: {defaultContextPropertyValues.LogStatus.Value}. ";
            }

            if (!string.IsNullOrWhiteSpace(defaultContextPropertyValues.LogText))
            {
                commentText += "The LogText changed since ExtendedProperties/1.0#LogText is set to '" + defaultContextPropertyValues.LogText + "'. ";
            }

            // No comment row is written when neither property is set or LogText is only
            // whitespace.
            if (!string.IsNullOrWhiteSpace(commentText))
            {
                var comment = new Comment
                {
                    EventId = eventToProcess.EventId, 
                    Text = commentText
                };
                var commentManager = new CommentManager(_connectionString, _domainUser);
                // Requires the event's log database to have an id, because Value is read from it.
                commentManager.Insert(comment, eventToProcess.LogDatabase.LogDatabaseId.Value);
            }
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any call to it fails to build. It copies the
        /// message guid, endpoint and agent onto the event, then unwraps the insert result with
        /// Value.
        /// </summary>
        [Obsolete("Send event with AgentSourceId = logAgentId instead", true)]
        public Guid Save(Event @event, Guid messageGuid, int logAgentId, int endPointId)
        {
            @event.MessageGuid = messageGuid;
            @event.EndpointId = endPointId;
            if (string.IsNullOrEmpty(@event.OriginalMessageTypeName))
                @event.OriginalMessageTypeName = "Unknown";
            @event.AgentSourceId = logAgentId;
            return _eventsContext.Insert(@event).Value;
        }

        /// <summary>
        /// Fills a null or empty OriginalMessageTypeName with "Unknown" before inserting, and
        /// returns the new event id as the context gives it.
        /// </summary>
        public Guid? Save(Event @event)
        {
            if (string.IsNullOrEmpty(@event.OriginalMessageTypeName))
                @event.OriginalMessageTypeName = "Unknown";
            return _eventsContext.Insert(@event);
        }

        /// <summary>
        /// Counts events across every log database the manager returns for the interval, calling
        /// the data layer once per database.
        /// </summary>
        public int CountAll(DateTime fromDateTime, DateTime toDateTime)
        {
            var logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);
            var logDatabases = logDatabasesManager.SelectLogDatabasesInInterval(fromDateTime, toDateTime, true);

            var count = 0;
            foreach (var logDatabase in logDatabases)
            {
                // For example, two databases returning 10 and 5 give 15; an empty database list
                // gives 0.
                count += _eventsContext.CountAll(fromDateTime, toDateTime, logDatabase);
            }
            return count;
        }

    }
}
