/*
 * Reads and writes logged message data in SQL Server through stored procedures, using plain
 * ADO.NET for reads and Dapper DynamicParameters for most writes. Single-message reads fetch a
 * context, body or fragmentation flag for one message in a given log server and database. Batch
 * reads turn flat result rows into dictionaries keyed by event id, with bodies attached to their
 * event. Tracked-data copying first reads rows into a DataTable outside any ambient transaction,
 * then writes them back as a table-valued parameter inside a transaction, returning the row count
 * and latest insertion time. Most read methods wrap any failure in an Exception that names the
 * message or log database.
 */
using Dapper;
using VALRITO.Libraries.Common.Data;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.Sql;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using DataTable = System.Data.DataTable;

namespace CYNOVIK.Libraries.DAL.Log
{
    /// <summary>
    /// Data access for message contexts, bodies and processing batches; connection, command
    /// creation and the current user come from the DataAccess base class.
    /// </summary>
    public class MessageData : DataAccess
    {
        #region Constructors
        public MessageData(string connectionString, string currentUser) : base(connectionString, currentUser) { }
        #endregion

        public DateTimeOffset SelectLastFromBizTalk(long logAgentValueId)
        {
            DateTimeOffset lastLogDateTime = DateTimeOffset.MinValue;

            return lastLogDateTime;
        }

        /// <summary>
        /// Returns the stored context bytes of one message, or null when no row comes back or the
        /// context column is null; isCompressed reports whether those bytes still need
        /// decompressing.
        /// </summary>
        public byte[] SelectMessageContext(Guid messageGUID, LogDatabase logDatabase, out bool isCompressed)
        {
            try
            {
                // Set before anything else because an out parameter must be assigned on every
                // return path, including the early null returns.
                isCompressed = false;
                var p = new List<SqlParameter>
                {
                    new SqlParameter { ParameterName = "@messageGUID", SqlDbType = SqlDbType.UniqueIdentifier, Value = messageGUID },
                    new SqlParameter { ParameterName = "@logServerName", SqlDbType = SqlDbType.VarChar, Value = logDatabase.Server },
                    new SqlParameter { ParameterName = "@logdatabaseName", SqlDbType = SqlDbType.VarChar, Value = logDatabase.Database }
                };

                using (SqlConnection conn = GetSqlConnection())
                using (SqlCommand cmd = GetSqlCommand(conn, "Log_MessageData_SelectMessage", p))
                {
                    SqlDataReader reader = cmd.ExecuteReader();

                    // Only the first row is read: the loop body always returns, so it acts as an
                    // if and ignores any further rows.
                    while (reader.Read())
                    {
                        if (reader["MESSAGECONTEXT"] == null || reader["MESSAGECONTEXT"] == DBNull.Value)
                        {
                            return null;
                        }

                        // Read only when a context exists, so a null context leaves isCompressed
                        // false.
                        isCompressed = (bool)reader["IsCompressed"];
                        return (byte[])reader["MESSAGECONTEXT"];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Wraps every failure, including connection and cast errors, so callers see which
                // message and log database were involved; the original error stays as
                // InnerException.
                throw new Exception(string.Format("Failed to get message with id '{0}' from log database {1} on database server{2}.", messageGUID, logDatabase.Database, logDatabase.Server), ex);
            }
        }

        /// <summary>
        /// Same lookup as the LogDatabase overload, but takes server and database names directly
        /// and does not report whether the bytes are compressed.
        /// </summary>
        public byte[] SelectMessageContext(Guid messageGUID, string server, string database)
        {
            try
            {
                var p = new List<SqlParameter>
                {
                    new SqlParameter { ParameterName = "@messageGUID", SqlDbType = SqlDbType.UniqueIdentifier, Value = messageGUID },
                    new SqlParameter { ParameterName = "@logServerName", SqlDbType = System.Data.SqlDbType.VarChar, Value = server },
                    new SqlParameter { ParameterName = "@logDatabaseName", SqlDbType = System.Data.SqlDbType.VarChar, Value = database }
                };

                using (SqlConnection conn = GetSqlConnection())
                using (SqlCommand cmd = GetSqlCommand(conn, "Log_MessageData_SelectMessage", p))
                {
                    SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        if (reader["MESSAGECONTEXT"] == null || reader["MESSAGECONTEXT"] == DBNull.Value)
                        {
                            return null;
                        }

                        return (byte[])reader["MESSAGECONTEXT"];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get message with id '" + messageGUID.ToString() + "' from the Log database: ", ex);
            }
        }

        /// <summary>
        /// Returns the MessageBody column of the first row from the same procedure used for
        /// contexts, or null when the body is null or there are no rows.
        /// </summary>
        public byte[] SelectMessageBody(Guid messageGUID, LogDatabase logDatabase)
        {
            try
            {
                var p = new List<SqlParameter>
                {
                    new SqlParameter { ParameterName = "@messageGUID", SqlDbType = SqlDbType.UniqueIdentifier, Value = messageGUID },
                    new SqlParameter { ParameterName = "@logServerName", SqlDbType = SqlDbType.VarChar,Value = logDatabase.Server },
                    new SqlParameter { ParameterName = "@logdatabaseName", SqlDbType = System.Data.SqlDbType.VarChar,Value = logDatabase.Database }
                };

                using (SqlConnection conn = GetSqlConnection())
                using (SqlCommand cmd = GetSqlCommand(conn, "Log_MessageData_SelectMessage", p))
                {
                    SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        if (reader.IsDBNull("MessageBody"))
                        {
                            return null;
                        }

                        // Returning inside the loop means only the first row's body is used, even
                        // if the procedure returns several.
                        return (byte[])reader["MessageBody"];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to get message with id '{0}' from log database {1} on database server{2}.", messageGUID, logDatabase.Database, logDatabase.Server), ex);
            }

            // Reached only when the reader produced no rows.
            return null;
        }

        /// <summary>
        /// Fetches the body of one part of a message, chosen by partIndex, from a separate
        /// procedure; returns null when no row matches.
        /// </summary>
        public byte[] SelectMessageBody(Guid messageGUID, int partIndex, LogDatabase logDatabase)
        {
            try
            {
                var p = new List<SqlParameter>
                                                {
                                                  new SqlParameter { ParameterName = "@messageGUID", SqlDbType = SqlDbType.UniqueIdentifier, Value = messageGUID },
                                                  new SqlParameter { ParameterName = "@partIndex", SqlDbType = SqlDbType.Int, Value = partIndex },
                                                  new SqlParameter { ParameterName = "@logServerName", SqlDbType = SqlDbType.VarChar,Value = logDatabase.Server },
                                                  new SqlParameter { ParameterName = "@logdatabaseName", SqlDbType = System.Data.SqlDbType.VarChar,Value = logDatabase.Database }
                                                };

                using (SqlConnection conn = GetSqlConnection())
                using (SqlCommand cmd = GetSqlCommand(conn, "Log_MessageData_SelectMessageByMessageIdAndPartIndex", p))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return (byte[])reader["MessageBody"];
                    }
                }
            }
            catch (Exception ex)
            {
                // The placeholders are mapped by index, so {2} is the database and {1} the server
                // even though they appear in the other order.
                throw new Exception(string.Format("Failed to get message with id '{0}' from log database '{2}' at log server '{1}'.", messageGUID, logDatabase.Server, logDatabase.Database), ex);
            }

            return null;
        }

        /// <summary>
        /// Loads up to messageCount unprocessed events, each with its context and bodies, keyed by
        /// EventId; the procedure returns one row per body, so the event columns repeat across
        /// rows.
        /// </summary>
        public Dictionary<Guid, EventToProcess> SelectMessagesToProcess(Int32 messageCount, LogDatabase logDatabase)
        {
            var eventsToProcess = new Dictionary<Guid, EventToProcess>();

            try
            {
                var p = new List<SqlParameter>();

                SqlParameter parameterMessageCount = new SqlParameter("@numberOfItems", SqlDbType.Int);
                SqlParameter parameterLogServerName = new SqlParameter("@logServerName", SqlDbType.VarChar);
                SqlParameter parameterLogDatabaseName = new SqlParameter("@logdatabaseName", SqlDbType.VarChar);
                parameterLogServerName.Value = logDatabase.Server;
                parameterLogDatabaseName.Value = logDatabase.Database;
                parameterMessageCount.Value = messageCount;

                p.Add(parameterMessageCount);
                p.Add(parameterLogServerName);
                p.Add(parameterLogDatabaseName);

                using (SqlConnection conn = GetSqlConnection())
                using (SqlCommand cmd = GetSqlCommand(conn, "Log_MessageProcessing_SelectUnprocessed", p))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Holds the event currently being built, so consecutive rows with the same
                    // EventId add to one object instead of creating new ones.
                    EventToProcess eventToProcess = null;

                    while (reader.Read())
                    {
                        Guid eventId = (Guid)reader["EventId"];

                        // Grouping relies on the procedure returning all rows of one event
                        // together. Example: rows (E1,B1), (E1,B2), (E2,no body) give E1 with two
                        // bodies and E2 with BodiesToProcess still null.
                        if (eventToProcess == null || eventToProcess.EventId != eventId)
                        {
                            // These columns are cast directly, so the procedure must return them
                            // non-null; the nullable ones below go through the Parse helpers
                            // instead.
                            eventToProcess = new EventToProcess { EventId = (Guid)reader["EventId"], LogDateTime = (DateTimeOffset)reader["LogDateTime"], MessageGUID = (Guid)reader["MessageGUID"], LogAgentValueId = (long)reader["LogAgentValueId"], OriginalMessageTypeName = (string)reader["OriginalMessageTypeName"], LogDatabase = logDatabase, };
                            eventToProcess.TotalSize = this.ParseNullableLong(reader["TotalSize"]);
                            eventToProcess.EndPointId = this.ParseNullableInt(reader["EndPointId"]);
                            eventToProcess.MessageTypeId = this.ParseNullableInt(reader["MessageTypeId"]);
                            eventToProcess.ProcessingState = (ProcessingState)reader["ProcessingState"];
                            // A null direction becomes EventDirection.Unknown instead of failing
                            // the cast.
                            eventToProcess.EventDirection = (EventDirection)ParseNullableEventDirection(reader["EventDirection"]);
                            eventToProcess.EndPointDirection = (Direction)reader["EndPointDirection"];

                            if (reader["ApplicationInterchangeId"] != null && reader["ApplicationInterchangeId"] != DBNull.Value)
                            {
                                eventToProcess.ApplicationInterchangeId = (string)reader["ApplicationInterchangeId"];
                            }
                            if (reader["LocalInterchangeId"] != null && reader["LocalInterchangeId"] != DBNull.Value)
                            {
                                eventToProcess.LocalInterchangeId = (Guid)reader["LocalInterchangeId"];
                            }

                            // IsCompressed is read only when a context exists, and the context is
                            // taken from the first row of the event.
                            if (reader["MessageContext"] != null && reader["MessageContext"] != DBNull.Value)
                            {
                                eventToProcess.ContextToProcess = new ContextToProcess { Context = (byte[])reader["MessageContext"], IsCompressed = (bool)reader["IsCompressed"] };
                            }

                            // Guards against a duplicate key, because Dictionary.Add throws when
                            // the key is already present.
                            if (!eventsToProcess.ContainsKey(eventToProcess.EventId))
                            {
                                eventsToProcess.Add(eventToProcess.EventId, eventToProcess);
                            }
                        }

                        // A body is attached only when both its id and bytes are present, so an
                        // event whose rows carry no body keeps BodiesToProcess as null, not as an
                        // empty list.
                        if (reader["BodyId"] != null && reader["BodyId"] != DBNull.Value && reader["MessageBody"] != null && reader["MessageBody"] != DBNull.Value)
                        {
                            // The list is created lazily, on the first body, which is why
                            // consumers see null for events without bodies.
                            if (eventToProcess.BodiesToProcess == null)
                            {
                                eventToProcess.BodiesToProcess = new List<BodyToProcess>();
                            }

                            BodyToProcess bodyToProcess = new BodyToProcess { BodyId = (Int32)reader["BodyId"], Body = (byte[])reader["MessageBody"], IsFragmented = (bool)reader["IsFragmented"], Size = this.ParseNullableLong(reader["Size"]) };

                            eventToProcess.BodiesToProcess.Add(bodyToProcess);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to select unprocessed events to be processed from Gallerel Log " + logDatabase.DatabaseOnServerToString() + ".", ex);
            }

            return eventsToProcess;
        }

        /// <summary>
        /// Same grouping as SelectMessagesToProcess, but loads only the event header fields needed
        /// for counting; no context or bodies are read.
        /// </summary>
        public Dictionary<Guid, EventToProcess> SelectEventsToBeCounted(Int32 eventCount, LogDatabase logDatabase)
        {
            var eventsToProcess = new Dictionary<Guid, EventToProcess>();
            try
            {
                var p = new List<SqlParameter>();

                SqlParameter parameterEventCount = new SqlParameter("@numberOfItems", SqlDbType.Int);
                SqlParameter parameterLogServerName = new SqlParameter("@logServerName", SqlDbType.VarChar);
                SqlParameter parameterLogDatabaseName = new SqlParameter("@logdatabaseName", SqlDbType.VarChar);
                parameterLogServerName.Value = logDatabase.Server;
                parameterLogDatabaseName.Value = logDatabase.Database;
                parameterEventCount.Value = eventCount;

                p.Add(parameterEventCount);
                p.Add(parameterLogServerName);
                p.Add(parameterLogDatabaseName);

                using (SqlConnection conn = GetSqlConnection())
                using (SqlCommand cmd = GetSqlCommand(conn, "Log_MessageProcessing_SelectToBeCounted", p))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    EventToProcess eventToProcess = null;

                    while (reader.Read())
                    {
                        Guid eventId = (Guid)reader["EventId"];

                        if (eventToProcess == null || eventToProcess.EventId != eventId)
                        {
                            eventToProcess = new EventToProcess();
                            eventToProcess.EventId = (Guid)reader["EventId"];
                            eventToProcess.LogDateTime = (DateTimeOffset)reader["LogDateTime"];
                            eventToProcess.EndPointId = this.ParseNullableInt(reader["EndPointId"]);
                            eventToProcess.OriginalMessageTypeName = (string)reader["OriginalMessageTypeName"];
                            eventToProcess.LogAgentValueId = (long)reader["LogAgentValueId"];
                            eventToProcess.EndPointDirection = (Direction)reader["EndPointDirection"];
                            eventToProcess.EventDirection = (EventDirection)ParseNullableEventDirection(reader["EventDirection"]);
                            eventToProcess.LogDatabase = logDatabase;

                            // Only new keys are added, so a repeated EventId never causes
                            // Dictionary.Add to throw.
                            if (!eventsToProcess.ContainsKey(eventToProcess.EventId))
                            {
                                eventsToProcess.Add(eventToProcess.EventId, eventToProcess);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to select unprocessed events to be counted from Gallerel Log " + logDatabase.DatabaseOnServerToString() + ".", ex);
            }

            return eventsToProcess;
        }

        /// <summary>
        /// Maps null or DBNull to null and converts anything else with Convert.ToInt32, so a
        /// numeric column of another integer type is still accepted.
        /// </summary>
        private Int32? ParseNullableInt(object value)
        {
            return value == null || value == DBNull.Value ? (Int32?)null : Convert.ToInt32(value);
        }

        /// <summary>
        /// Same as ParseNullableInt but for 64-bit values such as sizes.
        /// </summary>
        private Int64? ParseNullableLong(object value)
        {
            return value == null || value == DBNull.Value ? (Int64?)null : Convert.ToInt64(value);
        }

        /// <summary>
        /// Null or DBNull becomes EventDirection.Unknown; any other value must unbox directly to
        /// EventDirection, or the cast throws.
        /// </summary>
        private EventDirection ParseNullableEventDirection(object value)
        {
            return value == null || value == DBNull.Value ? EventDirection.Unknown : (EventDirection)value;
        }

        /// <summary>
        /// Returns the flag that the procedure reports as its first column of the first row.
        /// </summary>
        public bool SelectIsMessageFragmented(Guid messageGUID, LogDatabase logDatabase)
        {
            try
            {
                var p = new List<SqlParameter>
                {
                    new SqlParameter { ParameterName = "@messageGUID", SqlDbType = SqlDbType.UniqueIdentifier, Value = messageGUID },
                    new SqlParameter { ParameterName = "@logServerName", SqlDbType = SqlDbType.VarChar, Value = logDatabase.Server },
                    new SqlParameter { ParameterName = "@logDatabaseName", SqlDbType = SqlDbType.VarChar, Value = logDatabase.Database }
                };

                using (SqlConnection conn = GetSqlConnection())
                using (SqlCommand cmd = GetSqlCommand(conn, "Log_MessageData_SelectIsFragmentedMessage", p))
                {
                    // ExecuteScalar returns null when there are no rows; unboxing that to bool
                    // throws, and the catch below wraps it in an Exception naming the message.
                    return (bool)cmd.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Failed to get message with message id '{0}' in database '{1}' on server '{2}'", messageGUID, logDatabase.Database, logDatabase.Server), ex);
            }
        }

        /// <summary>
        /// Copies one batch of at most maxNumberOfCopiedDataRows tracked rows for a log agent,
        /// starting after lastTrackedData.LastLogDateTime. Passing the returned value back in as
        /// lastTrackedData lets the next call continue from the newest row inserted this time.
        /// </summary>
        public DTACopyTrackedData CopyTrackedData(Int32 maxNumberOfCopiedDataRows, long logAgentValueId, DTACopyTrackedData lastTrackedData, bool continueOnMissingParts)
        {
            // The same correlation id is sent to both the read procedure and the insert procedure,
            // so the rows of one copy can be linked.
            Guid correlationId = (Guid)SequentialGuid.NewSequentialGuid();
            SqlParameter bamParameter = CreateParamterLastDateTimeForTrackedData(lastTrackedData);

            SqlParameter[] p = new SqlParameter[] {
        new SqlParameter("@maxRows", SqlDbType.Int) { Value = maxNumberOfCopiedDataRows },
        new SqlParameter("@logAgentValueId", SqlDbType.Int) { Value = logAgentValueId },
        bamParameter,
        new SqlParameter("@continueOnMissingParts", SqlDbType.Bit) { Value = continueOnMissingParts },
        new SqlParameter("@correlationId", SqlDbType.UniqueIdentifier) { Value = correlationId } };

            DataTable bodyTrackingTableResult;
            // Suppress runs the read outside any ambient transaction, so it takes no part in the
            // caller's transaction. TimeSpan.Zero sets no scope timeout beyond the system maximum,
            // and the command's own 600-second timeout still applies.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress, TimeSpan.Zero))
            {
                bodyTrackingTableResult = this.Query(p, "Log_DTAGetTrackedData");
                scope.Complete();
            }

            // The insert runs in its own Required scope, separate from the suppressed read above.
            return this.InsertTrackedData(logAgentValueId, correlationId, bodyTrackingTableResult);
        }

        /// <summary>
        /// With no previous batch, or no previous time, the parameter is sent as DBNull, so the
        /// procedure receives NULL for the start time.
        /// </summary>
        private static SqlParameter CreateParamterLastDateTimeForTrackedData(DTACopyTrackedData lastTrackedData)
        {
            SqlParameter bamParameter = (lastTrackedData != null && lastTrackedData.LastLogDateTime.HasValue)
                ? new SqlParameter("@lastDateTimeForTrackedData", SqlDbType.DateTime2) { Value = lastTrackedData.LastLogDateTime.Value }
                : new SqlParameter("@lastDateTimeForTrackedData", SqlDbType.DateTime2) { Value = DBNull.Value };
            return bamParameter;
        }

        /// <summary>
        /// Returns an empty result with InsertedRows and LastLogDateTime left unset when the read
        /// produced no rows; nothing is written in that case.
        /// </summary>
        private DTACopyTrackedData InsertTrackedData(long logAgentValueId, Guid correlationId, DataTable bodyTrackingTableResult)
        {
            DTACopyTrackedData lastTrackedData = new DTACopyTrackedData();
            if (bodyTrackingTableResult.HasData())
            {
                lastTrackedData.InsertedRows = bodyTrackingTableResult.CountRows();
                // The newest InsertionDateTime in the batch becomes the start point of the next
                // call. Example: rows at 10:00 and 10:05 give 10:05.
                lastTrackedData.LastLogDateTime =
                  (DateTime?)Convert.ToDateTime(bodyTrackingTableResult.Compute("max([InsertionDateTime])", string.Empty));

                DynamicParameters p = new DynamicParameters();
                // Dapper sends the whole DataTable as one table-valued parameter, so its columns
                // must match the table type that the procedure expects.
                p.Add("@data", bodyTrackingTableResult.AsTableValuedParameter(), null, null, null);
                p.Add("@logAgentValueId", logAgentValueId);
                p.Add("@correlationId", correlationId);

                // Required joins an ambient transaction if the caller has one, otherwise it starts
                // a new one. If Execute throws, Complete is never reached and the insert is rolled
                // back.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.Zero))
                {
                    this.Execute(p, "Log_DTAInsertTrackedData");
                    scope.Complete();
                }
            }

            return lastTrackedData;
        }

        public DTACopyTrackedData RetryCopyTrackedData(Int32 maxNumberOfCopiedDataRows, long logAgentValueId, DTACopyTrackedData lastTrackedData, bool continueOnMissingParts)
        {
            Guid correlationId = (Guid)SequentialGuid.NewSequentialGuid();
            SqlParameter bamParameter = CreateParamterLastDateTimeForTrackedData(lastTrackedData);

            SqlParameter[] p = new SqlParameter[] {
        new SqlParameter("@maxRows", SqlDbType.Int) { Value = maxNumberOfCopiedDataRows },
        new SqlParameter("@logAgentValueId", SqlDbType.Int) { Value = logAgentValueId },
        bamParameter,
        new SqlParameter("@correlationId", SqlDbType.UniqueIdentifier) { Value = correlationId } };

            DataTable bodyTrackingTableResult;
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress, TimeSpan.Zero))
            {
                bodyTrackingTableResult = this.Query(p, "Log_DTARetryGetTrackedData");
                scope.Complete();
            }

            return this.InsertTrackedData(logAgentValueId, correlationId, bodyTrackingTableResult);
        }

        /// <summary>
        /// Stores one body of a message for a log agent; the body bytes and the log time are passed
        /// as they are.
        /// </summary>
        public void Insert(Guid messageGuid, int bodyId, DateTimeOffset logDateTime, byte[] body, long? size, long logAgentValueId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageGuid", messageGuid);
            p.Add("@bodyId", bodyId);
            // The explicit DbType keeps the offset of the time value instead of letting Dapper
            // infer the type.
            p.Add("@logDateTime", logDateTime, DbType.DateTimeOffset);
            p.Add("@messageBody", body);
            if (size != null)
            {
                p.Add("@size", size.Value);
            }
            else
            {
                // Added with no value, so the procedure still receives @size, with a null value.
                p.Add("@size");
            }

            p.Add("@logAgentValueId", logAgentValueId);

            this.Execute(p, "Log_MessageData_Insert");
        }

        /// <summary>
        /// Sets the stored size of one body of a message in the given log database.
        /// </summary>
        public void Update(LogDatabase logDatabase, Guid messageGuid, int bodyId, long size)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@logServerName", logDatabase.Server);
            p.Add("@logDatabaseName", logDatabase.Database);
            p.Add("@messageGuid", messageGuid);
            p.Add("@bodyId", bodyId);
            p.Add("@size", size);

            this.Execute(p, "Log_MessageData_Update");
        }

        /// <summary>
        /// Removes message data rows, limited by the days argument, for the given log agents in one
        /// log database. logAgents must not be empty: Aggregate on an empty sequence throws
        /// InvalidOperationException.
        /// </summary>
        public void DeleteMessageDataRowsForMissingEvents(Int32 days, List<LogAgent> logAgents, string server, string database, Guid correlationId)
        {
            SqlParameter[] p = new SqlParameter[] {
        new SqlParameter("@days", SqlDbType.Int) { Value = days },
        new SqlParameter("@logServerName", SqlDbType.VarChar) { Value = server },
        new SqlParameter("@logDatabaseName", SqlDbType.VarChar) { Value = database },
        new SqlParameter("@logAgentValueIds", SqlDbType.VarChar) { Value = logAgents.Select(la => la.LogAgentValueId.ToString()).Aggregate((v, next) => string.Format("{0},{1}", v, next)) },
        new SqlParameter("@domainUser", SqlDbType.VarChar) { Value = this.currentUser },
        new SqlParameter("@correlationId", SqlDbType.UniqueIdentifier) { Value = correlationId }};

            // Suppress makes the delete commit on its own, unaffected by any transaction the
            // caller has open.
            using (var scope = new TransactionScope(TransactionScopeOption.Suppress, TimeSpan.Zero))
            {
                using (SqlConnection conn = this.GetSqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Log_MessageData_DeleteForMissingEvents", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddRange(p);
                        // 900 seconds, longer than the 600 used for reads in Query.
                        cmd.CommandTimeout = 900;

                        cmd.ExecuteNonQuery();
                    }
                }

                scope.Complete();
            }
        }

        /// <summary>
        /// Runs a stored procedure and buffers all of its rows in a DataTable. Fill opens the
        /// connection if it is closed, and the connection is disposed when the using block ends.
        /// </summary>
        private DataTable Query(SqlParameter[] p, string procedureName)
        {
            DataTable dataTable = new DataTable();

            using (SqlConnection conn = this.GetSqlConnection())
            {
                using (SqlCommand cmd = new SqlCommand(procedureName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The SqlParameter objects become owned by this command, so the same array
                    // instances cannot be added to another command while this one holds them.
                    cmd.Parameters.AddRange(p);
                    // 600 seconds, which bounds each tracked-data read.
                    cmd.CommandTimeout = 600;

                    using (SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd))
                    {
                        dataAdapter.Fill(dataTable);
                    }
                }
            }

            return dataTable;
        }
    }
}
