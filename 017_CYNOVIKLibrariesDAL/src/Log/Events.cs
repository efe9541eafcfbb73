using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using VALRITO.Libraries.Common.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Log
{
    /// <summary>
    /// Data access for events in per-node log databases. Every procedure receives the target log
    /// server and database names as parameters, while the connection itself uses this object's
    /// connection string.
    /// </summary>
    public class Events : DataAccess
    {
        public Events(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }
        /// <summary>
        /// Reset Events for one Endpoints (1-n MessageTypeId) to be processed from start.
        /// </summary>
        /// <param name="messageTypeId">Filter on Events with same MessageTypeId</param>
        /// <param name="logDatabase">Server and Database for Gallerel Log Database.</param>
        /// <param name="fromDate">Optional: From DateTime. Used to filter result in Get operations on Events.</param>
        /// <param name="toDate">Optional: To DateTime. Used to filter result in Get operations on Events.</param>
        /// <param name="correlationId">Correlation ID created by the Monitor Log Agent Service.</param>
        /// <returns>Number of Events re-indexed.</returns>
        /// <remarks>Only messages with log text is updated.</remarks>
        /// <exception cref="Exception">Error</exception>
        public int ReindexMessageType(int messageTypeId, LogDatabase logDatabase, DateTime? fromDate, DateTime? toDate, Guid correlationId)
        {
            int numberOfRows;

            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("@messageTypeId", messageTypeId, DbType.Int32);
                parameters.Add("@logServerName", logDatabase.Server, DbType.String);
                parameters.Add("@logDatabaseName", logDatabase.Database, DbType.String);
                // The date range is sent only when both ends are given. A single bound is ignored
                // and all events of the message type are reindexed.
                if (fromDate.HasValue && toDate.HasValue)
                {
                    parameters.Add("@fromDateTime", fromDate);
                    parameters.Add("@toDateTime", toDate);
                }
                parameters.Add("@correlationId", correlationId);
                parameters.Add("@domainUser", this.currentUser);

                // Count returns the number of events the procedure reports as re-indexed.
                numberOfRows = base.Count(parameters, "Log_Events_ReindexMessageType");
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to reset processed state for messages of provided MessageTypeId '{3}' in IMLog database '{0} on database server '{1}'. \r\nException details: {2}",
                    logDatabase.Database,
                    logDatabase.Server,
                    ex.Message, messageTypeId), ex);
            }

            return numberOfRows;
        }
        /// <summary>
        /// Reset Event for one Endpoint (1 MessageTypeId) to be processed.
        /// </summary>
        /// <param name="eventId">Filter on Event with same Id, multiple if grouped messages (Operation provides CorrelationId)</param>
        /// <param name="logDatabase">Server and Database for Gallerel Log Database.</param>
        /// <param name="correlationId">Correlation ID created by the Monitor Log Agent Service.</param>
        /// <returns>Number of Events re-indexed.</returns>
        /// <remarks>Only messages with log text is updated.</remarks>
        /// <exception cref="Exception">Error</exception>
        public int ReindexEvent(Guid eventId, LogDatabase logDatabase, Guid correlationId)
        {
            int numberOfRows;

            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("@eventId", eventId, DbType.Guid);
                parameters.Add("@logServerName", logDatabase.Server, DbType.String);
                parameters.Add("@logDatabaseName", logDatabase.Database, DbType.String);
                parameters.Add("@correlationId", correlationId);
                parameters.Add("@domainUser", this.currentUser);

                // A grouped message can reset more than one row for a single event id.
                numberOfRows = base.Count(parameters, "Log_Events_ReindexEvent");
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to reset processed state for messages of provided EventId '{3}' in IMLog database '{0} on database server '{1}'. \r\nException details: {2}",
                    logDatabase.Database,
                    logDatabase.Server,
                    ex.Message, eventId), ex);
            }

            return numberOfRows;
        }

        /// <summary>
        /// Removes Events from Gallerel Log database.
        /// </summary>
        /// <param name="eventItems">List of EventItems. Uses LogDatabaseId to remove the Event for the specific Node Log Database.</param>
        /// <param name="correlationId">Correlation ID created by the Monitor Log Agent Service.</param>
        /// <exception cref="Exception">Error</exception>
        public void DeleteEvents(List<EventItem> eventItems, Guid correlationId)
        {
            // Log database details come from the same connection string and user as this instance.
            LogDatabases logDatabases = new LogDatabases(this.connectionString, this.currentUser);
            LogDatabase logDatabase = null;

            try
            {
                //Remove all events related to LogDatabaseId.
                foreach (var group in eventItems.GroupBy(e => e.LogDatabaseId))
                {
                    // The Server and Database values passed to the procedure are looked up once
                    // for each LogDatabaseId.
                    logDatabase = logDatabases.SelectById(group.Key);  

                    var parameters = new DynamicParameters();
                    // Event ids go to the procedure as a table-valued parameter named "events", so
                    // each database needs only one call.
                    EventsTableType.AddEventsTable(parameters, group.Select(e => e.EventId).ToList(), "events");
                    parameters.Add("@logServerName", logDatabase.Server);
                    parameters.Add("@logDatabaseName", logDatabase.Database);
                    parameters.Add("@correlationId", correlationId);

                    base.Execute(parameters, "Log_Events_DeleteEvents");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to remove events in Gallerel Log database '{0} on database server '{1}'. \r\nException details: {2}",
                                logDatabase.Database,
                                logDatabase.Server,
                                ex.Message), ex);
            }
        }


        /// <summary>
        /// Count the Events where IsProcessed=0 for provided MessageTypeId
        /// </summary>
        /// <param name="messageTypeId">Filter on MessageTypeId</param>
        /// <param name="logDatabase">Gallerel Log Database Server.</param>
        /// <returns>Number of Events that are not yet processed for provided MessageTypeId</returns>
        /// <exception cref="Exception">Log DB</exception>
        public virtual int SelectNumberOfUnprocessed(int messageTypeId, LogDatabase logDatabase)
        {
            try
            {
                var sqlParameters = new List<SqlParameter>()
                {
                    new SqlParameter("@messageTypeId", messageTypeId),
                    new SqlParameter("@logServerName", logDatabase.Server),
                    new SqlParameter("@logDatabaseName", logDatabase.Database)
                };

                using (var connection = GetSqlConnection())
                {
                    using (var cmd = GetSqlCommand(connection, "[Log_Events_CountUnprocessed]", sqlParameters))
                    {
                        // The command runs as a stored procedure, with the name passed in
                        // brackets.
                        cmd.CommandType = CommandType.StoredProcedure;

                        // The cast requires the procedure to return a non-null int. A null or
                        // differently typed scalar throws and is wrapped below.
                        return (int)cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to count unprocessed messages in the specified Log Database: '{0}', using configuration database '{1}, on database server '{2}'. \r\nException details: {3}",
                                logDatabase,
                                this.DatabaseName,
                                this.DatabaseServerName,
                                ex.Message), ex);
            }
        }

        /// <summary>
        /// Count Events
        /// </summary>
        /// <param name="fromDateTime">From Date</param>
        /// <param name="toDateTime">To Date</param>
        /// <param name="logDatabase">Log database information</param>
        /// <returns>Number of events.</returns>
        public int CountAll(DateTime fromDateTime, DateTime toDateTime, LogDatabase logDatabase)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@fromDateTime", fromDateTime);
            parameters.Add("@toDateTime", toDateTime);
            parameters.Add("@logServerName", logDatabase.Server);
            parameters.Add("@logDatabaseName", logDatabase.Database);

            // Both bounds are required here, unlike in ReindexMessageType.
            return base.Count(parameters, "Log_Events_CountAll");
        }

        /// <summary>
        /// Update Event.
        /// </summary>
        /// <param name="eventToProcess">Event to be changed.</param>
        /// <param name="defaultContextPropertyValues">Values originating from header in request.</param>
        public virtual void UpdateProcessedEvent(EventToProcess eventToProcess, DefaultContextPropertyValues defaultContextPropertyValues)
        {
            var parameters = new DynamicParameters();

            parameters.Add("@eventId", eventToProcess.EventId);

            // Nullable inputs are passed as explicit nulls, so the procedure always receives every
            // parameter.
            if (eventToProcess.LocalInterchangeId.HasValue)
                parameters.Add("@interchangeId", eventToProcess.LocalInterchangeId);
            else
                parameters.Add("@interchangeId", null);

            parameters.Add("@applicationInterchangeId", eventToProcess.ApplicationInterchangeId);

            if (eventToProcess.EndPointId.HasValue)
                parameters.Add("@endPointId", eventToProcess.EndPointId.Value);
            else
                parameters.Add("@endPointId", null);

            parameters.Add("@logText", defaultContextPropertyValues.LogText);

            if (defaultContextPropertyValues.LogStatus.HasValue)
                parameters.Add("@logStatusId", defaultContextPropertyValues.LogStatus.Value);
            else
                parameters.Add("@logStatusId", null);

            parameters.Add("@messageTypeId", defaultContextPropertyValues.MessageTypeId);
            // The processing state goes to the procedure as its integer value.
            parameters.Add("@processingState", (int)defaultContextPropertyValues.ProcessingState);

            if (eventToProcess.TotalSize.HasValue)
                parameters.Add("@totalSize", eventToProcess.TotalSize.Value);
            else
                parameters.Add("@totalSize", null);

            // A null or empty body list is stored as 0 bodies.
            if (eventToProcess.BodiesToProcess != null && eventToProcess.BodiesToProcess.Count > 0)
                parameters.Add("@numberOfMessageBodies", eventToProcess.BodiesToProcess.Count);
            else
                parameters.Add("@numberOfMessageBodies", 0);

            
            if (eventToProcess.EventDirection.HasValue)
                parameters.Add("@eventDirection", eventToProcess.EventDirection.Value);
            else
                parameters.Add("@eventDirection", null);

            parameters.Add("@logServerName", eventToProcess.LogDatabase.Server);
            parameters.Add("@logdatabaseName", eventToProcess.LogDatabase.Database);
            parameters.Add("@domainUser", this.currentUser);

            // Updates the event in the log database named in eventToProcess, not in a database
            // passed separately.
            base.Execute(parameters, "Log_Events_UpdateProcessed");
        }

        /// <summary>
        /// Copy BizTalk EventLog Agent (EventLog) Gallerel Database, moving governing "TrackedEvents" 
        /// (MessageType= 2 or MessageType=3) between databases.
        /// </summary>
        /// <param name="maxNumberOfCopiedEventRows">Maximum number of Events to move per batch.</param>
        /// <param name="dateDiffUnit">Defines the DATEDIFF based on numeric value. hour, day, week, or month </param>
        /// <param name="logAgentValueId">The value that determines what Application, UDDI, Azure, etc servers that will be considered for this operation</param>
        /// <param name="lastTrackedEvents">Current material position in Events based on CreatedTime and TrackingDatabaseInstanceSequenceNumber</param>
        /// <remarks>Will insert Events into same database. Need to delete old Events.</remarks>
        public DTACopyTrackedEvents CopyTrackedEvents(int maxNumberOfCopiedEventRows, string dateDiffUnit, long logAgentValueId, DTACopyTrackedEvents lastTrackedEvents)
        {
            // This is returned unchanged when no row carries data.
            DTACopyTrackedEvents dtaCopyTrackedEvents = new DTACopyTrackedEvents();

            // The ten-minute scope timeout matches the 600-second command timeout, so the
            // transaction does not end before the procedure can finish.
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromMinutes(10)))
            {
                using (SqlConnection connection = GetSqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Log_DTACopyTrackedEvents", connection))
                    {
                        cmd.CommandTimeout = 600;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@batchSize", maxNumberOfCopiedEventRows);
                        cmd.Parameters.AddWithValue("@dateDiffUnit", dateDiffUnit);
                        cmd.Parameters.AddWithValue("@logAgentValueId", logAgentValueId);

                        // The resume position is sent only when a non-zero sequence number exists.
                        // Null, zero or a null argument makes the procedure start without a
                        // position. LastCreated must have a value whenever the sequence number
                        // does, or .Value throws InvalidOperationException.
                        if
                        (
                            lastTrackedEvents != null &&
                            lastTrackedEvents.LastServiceInstanceSequenceNo.HasValue &&
                            lastTrackedEvents.LastServiceInstanceSequenceNo.Value != 0
                        )
                        {
                            cmd.Parameters.AddWithValue("@lastSeqNoForTrackedEvents", lastTrackedEvents.LastServiceInstanceSequenceNo.Value);
                            // The date and sequence number together mark where the previous batch
                            // stopped.
                            cmd.Parameters.AddWithValue("@lastDateTimeForTrackedEvents", lastTrackedEvents.LastCreated.Value);
                        }

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Each non-null row overwrites the previous values, so the last such
                            // row wins. If every first column is null, or no row is returned, the
                            // result keeps its default values.
                            while (reader.Read())
                                if (!reader.IsDBNull(0))
                                {
                                    dtaCopyTrackedEvents.InsertedEvents = reader.GetInt32(0);
                                    dtaCopyTrackedEvents.LastServiceInstanceSequenceNo = reader.GetNullableInt64(1);
                                    dtaCopyTrackedEvents.LastCreated = reader.GetNullableDateTime(2);
                                }
                        }
                    }
                }
                // This is reached only when nothing threw. Otherwise disposing the scope rolls
                // back the copied batch.
                transactionScope.Complete();
            }

            return dtaCopyTrackedEvents;
        }

        /// <summary>
        /// Insert Event.
        /// </summary>
        /// <param name="e">Event information</param>
        /// <returns>EventId</returns>
        public Guid? Insert(CYNOVIK.Libraries.Model.Log.Event e)
        {
            var parameters = new DynamicParameters();
            // The value is typed as DateTimeOffset so that its offset reaches the procedure.
            parameters.Add("@logDateTime", e.LogDateTime, DbType.DateTimeOffset);
            parameters.Add("@agentSourceId", e.AgentSourceId);
            parameters.Add("@EventNumber", e.EventNumber);
            parameters.Add("@logText", e.LogText);
            parameters.Add("@logStatusId", e.LogStatusId);
            parameters.Add("@receiptStatusId", e.ReceiptStatusId);
            parameters.Add("@serviceInstanceActivityId", e.ServiceInstanceActivityId);
            parameters.Add("@serviceInstanceSequenceNo", e.SequenceNo);
            parameters.Add("@processingMachineName", e.ProcessingMachineName);
            parameters.Add("@processName", e.ProcessName);
            parameters.Add("@processingModuleName", e.ProcessingModuleName);
            parameters.Add("@processingModuleType", e.ProcessingModuleType);

            if (e.ProcessingTime.HasValue)
                parameters.Add("@processingTime", e.ProcessingTime);
            else
                parameters.Add("@processingTime", null);

            parameters.Add("@applicationInterchangeId", e.ApplicationInterchangeId);

            if (e.LocalInterchangeId.HasValue)
                parameters.Add("@localInterchangeId", e.LocalInterchangeId.Value);
            else
                parameters.Add("@localInterchangeId", null);

            parameters.Add("@endPointURI", e.EndpointUri);
            parameters.Add("@endPointName", e.EndpointName);
            parameters.Add("@endPointDirection", e.EndpointDirection);
            parameters.Add("@endPointId", e.EndpointId);

            if (e.EventDirection.HasValue)
                parameters.Add("@eventDirection", e.EventDirection.Value);
            else
                parameters.Add("@eventDirection", null);
         
            if (e.MessageGuid.HasValue)
                parameters.Add("@messageGuid", e.MessageGuid.Value);
            else
                parameters.Add("@messageGuid", null);

            // With no value the parameter is not added at all, so the procedure's own default
            // applies rather than an explicit null.
            if (e.NumberOfMessageBodies.HasValue)
                parameters.Add("@numberOfMessageBodies", e.NumberOfMessageBodies.Value);

            if (e.Size.HasValue)
                parameters.Add("@size", e.Size.Value);
            else
                parameters.Add("@size", null);

            parameters.Add("@processingState", e.ProcessingState);
            parameters.Add("@originalMessageTypeName", e.OriginalMessageTypeName);

            // The current user is recorded with the inserted event.
            parameters.Add("@user", this.currentUser);     

            Guid? eventId;

            using (SqlConnection connection = this.GetSqlConnection())
            {
                // FirstOrDefault yields null when the procedure returns no row, which is why the
                // id is nullable.
                eventId = connection.Query<Guid?>("Log_Events_Insert", parameters, commandType: CommandType.StoredProcedure).FirstOrDefault();
            }

            return eventId;
        }

        /// <summary>
        /// Remove "old" Events and its Data and Context.
        /// </summary>
        /// <remarks>Logical collision, not using @dateDiff</remarks>
        /// <param name="logServerName">Gallerel Log Database Server Name</param>
        /// <param name="logDatabaseName">Gallerel Log Database Name</param>
        /// <param name="correlationId">Correlation ID created by the Monitor Log Agent Service.</param>
        public virtual void DeleteOldEventsAndData(string logServerName, string logDatabaseName, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@logServerName", logServerName);
            parameters.Add("@logDatabaseName", logDatabaseName);
            parameters.Add("@correlationId", correlationId);

            // Purging can run for a long time, so the long-timeout execute is used.
            base.ExecuteWithLongTimeout(parameters, "Log_MessageData_DeleteOldEventsAndData");
        }

        /// <summary>
        /// Remove "old" Events and its Data and Context.
        /// </summary>
        /// <param name="logServerName">Gallerel Log Database Server Name</param>
        /// <param name="logDatabaseName">Gallerel Log Database Name</param>
        /// <param name="lastDateTimeForTrackedBizTalk">Contains the "last" DateTime on distributed BizTalk Server used as basis to move events from Gallerel Log Database, to remove old Event Data</param>
        /// <param name="correlationId">Correlation ID created by the Monitor Log Agent Service.</param>
        public void DeleteOldEventsWithNoDataAndContext(string logServerName, string logDatabaseName, List<LastDateTimeForTracked> lastDateTimeForTrackedBizTalk, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@logServerName", logServerName);
            parameters.Add("@logDatabaseName", logDatabaseName);
            parameters.Add("@correlationId", correlationId);

            List<string> lastDateTimeForTrackedBizTalkIds = new List<string>();

            StringBuilder specifiedBizTalkClauses = new StringBuilder();

            // A null list adds no per-source clauses, so only the general date cutoff applies.
            if (lastDateTimeForTrackedBizTalk != null)
            {
                foreach (var lastDateTimeForBiz in lastDateTimeForTrackedBizTalk)
                {
                    var minDateTime = lastDateTimeForBiz.GetMinDateTime();

                    // A source without a minimum time adds no clause and is left out of the NOT IN
                    // list. Its events then fall under the general @dateDiff cutoff.
                    if (minDateTime.HasValue)
                    {
                        minDateTime = minDateTime.Value.AddMinutes(-10);

                        // The -10 minute margin pushes each cutoff earlier, so events near a
                        // source's last tracked time are kept. For example, a minimum time of
                        // 12:00 gives a cutoff of 11:50.
                        if (specifiedBizTalkClauses.Length > 0)
                            specifiedBizTalkClauses.Append(" OR ");

                        specifiedBizTalkClauses.Append(string.Format("(E.[AgentSourceId] = {0} AND E.[LogDateTime] < '{1:s}')"
                            , lastDateTimeForBiz.LogAgentValueId
                            , minDateTime.Value));

                        // The ids collected here form the NOT IN list. That list keeps sources
                        // with their own cutoff away from the general @dateDiff rule.
                        lastDateTimeForTrackedBizTalkIds.Add(lastDateTimeForBiz.LogAgentValueId.ToString());
                    }
                }
            }

            StringBuilder where = new StringBuilder();

            // This opens two parentheses that only the append at 449 closes, so both checks must
            // stay on the same condition. With sources 5 and 7 the text becomes "AND ((clause5) OR
            // (clause7) OR (E.[AgentSourceId] NOT IN (5,7) AND E.[LogDateTime] < @dateDiff))".
            // With no sources it is just "AND E.[LogDateTime] < @dateDiff".
            if (lastDateTimeForTrackedBizTalkIds.Count > 0)
                where.Append(
                    string.Format("AND ({0} OR (E.[AgentSourceId] NOT IN ({1}) "
                    , specifiedBizTalkClauses
                    , lastDateTimeForTrackedBizTalkIds.Aggregate((a, b) => a + "," + b)));

            where.Append("AND E.[LogDateTime] < @dateDiff");

            if (lastDateTimeForTrackedBizTalkIds.Count > 0)
                where.Append("))");

            // The whole condition reaches the procedure as text rather than as separate values, so
            // the procedure must accept it as a clause that starts with "AND".
            parameters.Add("@where", where.ToString());

            // The long timeout covers deletes across large event tables.
            base.ExecuteWithLongTimeout(parameters, "Log_MessageData_DeleteOldEventsWithNoDataAndContext");
        }

        /// <summary>
        /// Remove duplicated Events and its Data and Context.
        /// </summary>
        /// <param name="server">Gallerel Log Database Server Name</param>
        /// <param name="database">Gallerel Log Database Name</param>
        /// <param name="correlationId">Correlation ID created by the Monitor Log Agent Service.</param>
        public void DeleteDuplicatedDataAndContext(string server, string database, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@logServerName", server);
            parameters.Add("@logDatabaseName", database);
            parameters.Add("@correlationId", correlationId);

            // The duplicate purge scans the whole log database, so it uses the long timeout as
            // well.
            base.ExecuteWithLongTimeout(parameters, "Log_MessageData_DeleteDuplicatedDataAndContext");
        }
    }
}
