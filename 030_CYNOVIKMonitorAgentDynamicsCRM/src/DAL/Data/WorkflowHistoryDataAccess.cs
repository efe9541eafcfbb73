/*
 * Wraps the workflow-history stored procedures for one database behind typed methods. Every query
 * method packs a Dapper DynamicParameters bag, always led by the instance id, and sends it through
 * a stored procedure with its own short-lived connection. Inserts run in two stages:
 * CreateWorkflowHistoryTableType builds an empty table, CreateDataRowFromWorkflowHistory fills
 * rows for it, and InsertHistory sends the filled table to the bulk-insert procedure in one call.
 * The constructor probes the connection once, and CanConnect reports the result.
 */
using Dapper;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Base;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SqlDbType = System.Data.SqlDbType;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data
{
    public class WorkflowHistoryDataAccess : DataAccess
    {
        /// <summary>
        /// Set once by the constructor; later connection failures do not change it.
        /// </summary>
        public bool CanConnect => this.canConnect;

        /// <summary>
        /// Opens and at once disposes a connection as a probe, so a bad connection string or an
        /// unreachable server is caught here rather than on the first query.
        /// </summary>
        public WorkflowHistoryDataAccess(string connectionString) : base(connectionString)
        {
            try
            {
                using (GetSqlConnection()) { }
                this.canConnect = true;
            }
            catch (Exception ex)
            {
                this.canConnect = false;
                // Parsing the connection string can itself throw on a malformed string, so this
                // inner try keeps logging from escaping the constructor and falls back to a
                // generic message.
                try
                {
                    var connBuilder = new DbConnectionStringBuilder() {ConnectionString = connectionString};
                    // Keys are matched case-insensitively; a missing key leaves the value null,
                    // which prints as an empty string in the message.
                    connBuilder.TryGetValue("server", out var server);
                    connBuilder.TryGetValue("database", out var database);
                    _log.Error($"Could not connect to {database} on server {server}", ex);

                }
                catch
                {
                    _log.Error("ConnectionString is not correct formated", ex);
                }

            }
        }
        private bool canConnect;
        private static readonly object cleanupLock = new object();
        
        /// <summary>
        /// Normalises the datetime to start of day.
        /// </summary>
        /// <param name="dateTime">Any datetime.</param>
        /// <returns>the date time with time set to midnight</returns>
        public static DateTimeOffset GetStartOfDay(DateTimeOffset dateTime)
        {
            // Only the time of day is reset, and the offset is kept, so 14:30 at +02:00 becomes
            // 00:00 at +02:00 on the same calendar day rather than UTC midnight.
            return new DateTimeOffset(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, 0, dateTime.Offset);
        }

        /// <summary>
        /// Normalises the datatime to end of day
        /// </summary>
        /// <param name="dateTime">Any datetime.</param>
        /// <returns>the date time with time set to 23:59:59.999</returns>
        public static DateTimeOffset GetEndOfDay(DateTimeOffset dateTime)
        {
            // Resolution stops at the millisecond: the result is 23:59:59.999 in the input's own
            // offset, paired with GetStartOfDay to bound one local day.
            return new DateTimeOffset(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59, 999, dateTime.Offset);
        }

        internal DateTimeOffset SelectHistoryLastModifiedOn(DbDynamicsInstance dynamicsInstance)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            using (var conn = GetSqlConnection())
            {
                // SingleOrDefault returns default(DateTimeOffset), which equals
                // DateTimeOffset.MinValue, when the procedure yields no row, and throws if it
                // yields more than one.
                var result = conn.Query<DateTimeOffset>("WorkflowHistory_SelectLastModifiedOn", parameters,
                    commandType: CommandType.StoredProcedure).SingleOrDefault();
                return result;
            }


        }

        internal int CountHistoryByActiveWorkflowId(DbDynamicsInstance dynamicsInstance, Guid activeWorkflowId, DateTimeOffset completedOn)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            parameters.Add("@activeWorkflowId", activeWorkflowId);
            parameters.Add("@completedOn", completedOn);
            // Filtering, and how completedOn bounds the count, are decided inside the stored
            // procedure; this method only forwards the three values.
            return Count("WorkflowHistory_CountByActiveWorkflowId", parameters);
        }

        internal int CountHistoryByProcessingStepId(DbDynamicsInstance dynamicsInstance, Guid processingStepId, DateTimeOffset completedOn)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            parameters.Add("@processingStepId", processingStepId);
            parameters.Add("@completedOn", completedOn);
            // Mirrors CountHistoryByActiveWorkflowId but filters on the processing step instead of
            // the active workflow.
            return Count("WorkflowHistory_CountByProcessingStepId", parameters);
        }


        internal List<DbWorkflowHistory> SelectHistoryByActiveWorkflowId(DbDynamicsInstance dynamicsInstance, Guid activeWorkflowId, int numberOfItems, int page, DateTimeOffset completedOn)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            parameters.Add("@activeWorkflowId", activeWorkflowId);
            parameters.Add("@page", page);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@completedOn", completedOn);
            // Paging is done in the procedure from page and numberOfItems; ToList hands callers a
            // list rather than the enumerable returned by QueryHistory.
            return QueryHistory("WorkflowHistory_SelectByActiveWorkflowId", parameters).ToList();
        }

        internal List<DbWorkflowHistory> SelectHistoryByProcessingStepId(DbDynamicsInstance dynamicsInstance, Guid processingStepId, int numberOfItems, int page, DateTimeOffset completedOn)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            parameters.Add("@processingStepId", processingStepId);
            parameters.Add("@page", page);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@completedOn", completedOn);
            // Same paging and completedOn handling as SelectHistoryByActiveWorkflowId, keyed on
            // the processing step.
            return QueryHistory("WorkflowHistory_SelectByProcessingStepId", parameters).ToList();
        }

        internal List<DbWorkflowHistory> SelectHistoryByModifiedOn(DbDynamicsInstance dynamicsInstance, DateTimeOffset modifiedOn)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            parameters.Add("@modifiedon", modifiedOn);
            // The parameter is spelled @modifiedon in lower case, unlike the other methods; its
            // name must match what the procedure declares.
            return QueryHistory("WorkflowHistory_SelectByModifiedOn", parameters).ToList();
        }

        internal void Cleanup(DbDynamicsInstance dynamicsInstance, TimeSpan timeSpan)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            // The cutoff is computed in UTC from the current time: a span of 30 days gives now
            // minus 30 days, and a negative span gives a cutoff in the future.
            parameters.Add("@cleanDateTime", DateTimeOffset.UtcNow.Subtract(timeSpan));
            Execute("WorkflowHistory_Cleanup", parameters);
        }

        internal void Delete(DbDynamicsInstance dynamicsInstance, Guid workflowHistoryId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            parameters.Add("@workflowHistoryId", workflowHistoryId);
            Execute("WorkflowHistory_Delete", parameters);
        }

        /// <summary>
        /// Sends the same two parameters as Delete; what differs between the two is left to the two
        /// procedures.
        /// </summary>
        internal void Clear(DbDynamicsInstance dynamicsInstance, Guid workflowHistoryId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            parameters.Add("@workflowHistoryId", workflowHistoryId);
            Execute("WorkflowHistory_Clear", parameters);
        }

        /// <summary>
        /// The instance id is not sent separately; it travels in the DynamicsInstanceId column of
        /// each row, so every row must already carry it.
        /// </summary>
        internal void InsertHistory(DbDynamicsInstance dynamicsInstance, DataTable data)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@data", data.AsTableValuedParameter());
            // Runs through the no-timeout execute path, so large batches are not cut off by a
            // command timeout.
            ExecuteWithNoTimeout("WorkflowHistory_BulkInsert", parameters);
        }

        /// <summary>
        /// The table-valued parameter is matched to the SQL table type by column position, so the
        /// order and types here must stay in step with that type and with the column names used in
        /// CreateDataRowFromWorkflowHistory.
        /// </summary>
        internal static DataTable CreateWorkflowHistoryTableType()
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add(new DataColumn("DynamicsInstanceId", typeof(Guid)));
            dataTable.Columns.Add(new DataColumn("WorkflowHistoryId", typeof(Guid)));
            dataTable.Columns.Add(new DataColumn("WorkflowActivationId", typeof(Guid)) {AllowDBNull = true});
            dataTable.Columns.Add(new DataColumn("ProcessingStepId", typeof(Guid)) {AllowDBNull = true});
            dataTable.Columns.Add(new DataColumn("CreatedOn", typeof(DateTimeOffset)));
            dataTable.Columns.Add(new DataColumn("ModifiedOn", typeof(DateTimeOffset)) {AllowDBNull = true});
            dataTable.Columns.Add(new DataColumn("StartedOn", typeof(DateTimeOffset)) { AllowDBNull = true });
            dataTable.Columns.Add(new DataColumn("CompletedOn", typeof(DateTimeOffset)) {AllowDBNull = true});
            dataTable.Columns.Add(new DataColumn("FriendlyMessage", typeof(string)) { AllowDBNull = true });
            dataTable.Columns.Add(new DataColumn("Message", typeof(string)) {AllowDBNull = true});
            dataTable.Columns.Add(new DataColumn("OperationState", typeof(int)) { AllowDBNull = true });
            dataTable.Columns.Add(new DataColumn("Status", typeof(int)));
            dataTable.Columns.Add(new DataColumn("RegardingObjectId", typeof(Guid)) { AllowDBNull = true });
            dataTable.Columns.Add(new DataColumn("RegardingEntityType", typeof(string)) { AllowDBNull = true });
            dataTable.Columns.Add(new DataColumn("RegardingObjectName", typeof(string)) { AllowDBNull = true });


            return dataTable;
        }

        /// <summary>
        /// NewRow only builds a row that fits the table's schema; the caller must still add it to
        /// data.Rows before calling InsertHistory.
        /// </summary>
        internal static DataRow CreateDataRowFromWorkflowHistory(DataTable data, Guid dynamicsInstanceId, DbWorkflowHistory workflowHistory)
        {
            var dataRow = data.NewRow();
            dataRow["DynamicsInstanceId"] = dynamicsInstanceId;
            dataRow["WorkflowHistoryId"] = workflowHistory.WorkflowHistoryId;

            // Each nullable value or null reference is written as DBNull.Value, so the
            // table-valued parameter carries a database NULL for it.
            if (workflowHistory.WorkflowActivationId.HasValue)
            {
                dataRow["WorkflowActivationId"] = workflowHistory.WorkflowActivationId.Value;
            }
            else
            {
                dataRow["WorkflowActivationId"] = System.DBNull.Value;
            }

            

            if (workflowHistory.ProcessingStepId_Internal.HasValue)
            {
                dataRow["ProcessingStepId"] = workflowHistory.ProcessingStepId_Internal.Value;
            }
            else
            {
                dataRow["ProcessingStepId"] = System.DBNull.Value;
            }

            dataRow["CreatedOn"] = workflowHistory.CreatedOn;
            if (workflowHistory.ModifiedOn.HasValue)
            {
                dataRow["ModifiedOn"] = workflowHistory.ModifiedOn.Value;
            }
            else
            {
                dataRow["ModifiedOn"] = System.DBNull.Value;
            }

            if (workflowHistory.StartedOn.HasValue)
            {
                dataRow["StartedOn"] = workflowHistory.StartedOn.Value;
            }
            else
            {
                dataRow["StartedOn"] = System.DBNull.Value;
            }

            if (workflowHistory.CompletedOn.HasValue)
            {
                dataRow["CompletedOn"] = workflowHistory.CompletedOn.Value;
            }
            else
            {
                dataRow["CompletedOn"] = System.DBNull.Value;
            }


            if (workflowHistory.FriendlyMessage != null)
            {
                dataRow["FriendlyMessage"] = workflowHistory.FriendlyMessage;
            }
            else
            {
                dataRow["FriendlyMessage"] = System.DBNull.Value;
            }

            if (workflowHistory.Message != null)
            {
                dataRow["Message"] = workflowHistory.Message;
            }
            else
            {
                dataRow["Message"] = System.DBNull.Value;
            }
            if (workflowHistory.OperationState.HasValue)
            {
                dataRow["OperationState"] = workflowHistory.OperationState.Value;
            }
            else
            {
                dataRow["OperationState"] = System.DBNull.Value;
            }

            // Status and RegardingObjectId are assigned directly, with no null check, unlike the
            // fields around them.
            dataRow["Status"] = workflowHistory.Status;
            dataRow["RegardingObjectId"] = workflowHistory.RegardingObjectId;

            if (workflowHistory.RegardingEntityType != null)
            {
                dataRow["RegardingEntityType"] = workflowHistory.RegardingEntityType;
            }
            else
            {
                dataRow["RegardingEntityType"] = System.DBNull.Value;
            }

            if (workflowHistory.RegardingObjectName != null)
            {
                dataRow["RegardingObjectName"] = workflowHistory.RegardingObjectName;
            }
            else
            {
                dataRow["RegardingObjectName"] = System.DBNull.Value;
            }
            return dataRow;
        }

        #region private methods
        /// <summary>
        /// Dapper buffers Query results by default, so the rows are read into memory before the
        /// using block disposes the connection and the returned enumerable stays readable.
        /// </summary>
        private IEnumerable<DbWorkflowHistory> QueryHistory(string storedProcedure, DynamicParameters p)
        {
            using (var conn = GetSqlConnection())
            {
                var result = conn.Query<DbWorkflowHistory>(storedProcedure, p, commandType: CommandType.StoredProcedure);
                return result;
            }
        }

        #endregion
    }
}
