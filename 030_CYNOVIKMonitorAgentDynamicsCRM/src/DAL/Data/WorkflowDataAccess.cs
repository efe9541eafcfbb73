/*
 * Reads and writes workflow records for one Dynamics instance through stored procedures mapped by
 * Dapper. CanConnect reports whether a connection could be obtained when the object was
 * constructed, and a warning is logged when it could not. Selects, inserts and updates share
 * QueryWorkflows, and evaluated results use EvaluateWorkflows. The history select joins workflow
 * and history rows in QueryWorkflowsWithHistory and groups the history entries under each
 * workflow.
 */
using Dapper;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Base;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Extentions;
using System;
using log4net;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data
{
    public class WorkflowDataAccess : DataAccess
    {
        /// <summary>
        /// Assigned once by the constructor's connection probe and never changed afterwards.
        /// </summary>
        private bool canConnect;
        public bool CanConnect { get { return canConnect; } }

        public WorkflowDataAccess(string connectionString) : base(connectionString)
        {
            try
            {
                // A throw from obtaining or disposing this connection is taken as proof that the
                // database cannot be reached.
                using (GetSqlConnection()) { }
                canConnect = true;
            }
            catch
            {
                canConnect = false;
                // Failures while parsing the connection string for the log message are ignored, so
                // the constructor never throws from the probe path.
                try
                {
                    var builder = new System.Data.Common.DbConnectionStringBuilder();
                    builder.ConnectionString = connectionString;
                    var server = (object)null;
                    builder.TryGetValue("server", out server);
                    var database = (object)null;
                    builder.TryGetValue("database", out database);
                    _log.Warn(string.Format("Could not connect to {0} on server {1}", database, server));
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns each workflow with its History list, built by grouping the joined rows for the
        /// given instance and completion cutoff.
        /// </summary>
        public List<DbWorkflow> SelectAllWithHistory(DbDynamicsInstance instance, DateTimeOffset completedOn)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@completedOn", completedOn);
            return QueryWorkflowsWithHistory("Workflows_WorkflowHistory_SelectAll", p).ToList();
        }

        /// <summary>
        /// Compared with the processing-step version, this adds includeDraft; all filtering happens
        /// in the procedure.
        /// </summary>
        internal List<DbWorkflowEvaluated> SelectAllWithEvaluatedHistory(DbDynamicsInstance dynamicsInstance, DateTimeOffset completedOn
            , bool includeDraft, bool includeSuspendedWaiting, bool includeWaitingForResources)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@completedOn", completedOn);
            p.Add("@includeDraft", includeDraft);
            p.Add("@includeSuspendedWaiting", includeSuspendedWaiting);
            p.Add("@includeWaitingForResources", includeWaitingForResources);

            return EvaluateWorkflows("Workflows_WorkflowHistory_SelectAndEvaluate", p).ToList();
        }

        public List<DbWorkflow> SelectAll(DbDynamicsInstance instance)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            return QueryWorkflows("Workflows_SelectAll", p).ToList();
        }

        /// <summary>
        /// The procedure must return exactly one row, or Single() throws; IsDeleted is not sent on
        /// insert.
        /// </summary>
        internal DbWorkflow Insert(DbDynamicsInstance instance, DbWorkflow item)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@workflowId", item.WorkflowId);
            p.Add("@name", item.Name);
            p.Add("@description", item.Description);
            p.Add("@category", item.Category);
            p.Add("@state", item.State);
            p.Add("@createdOn", item.CreatedOn);
            p.Add("@activeWorkflowId", item.ActiveWorkflowId);
            return QueryWorkflows("Workflows_Insert", p).Single();
        }

        /// <summary>
        /// Sends the same fields as Insert plus IsDeleted, and expects exactly one row back.
        /// </summary>
        internal DbWorkflow Update(DbDynamicsInstance instance, DbWorkflow item)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@workflowId", item.WorkflowId);
            p.Add("@name", item.Name);
            p.Add("@description", item.Description);
            p.Add("@category", item.Category);
            p.Add("@state", item.State);
            p.Add("@createdOn", item.CreatedOn);
            p.Add("@activeWorkflowId", item.ActiveWorkflowId);
            p.Add("@isDeleted", item.IsDeleted);
            return QueryWorkflows("Workflows_Update", p).Single();
        }

        /// <summary>
        /// Identifies the row by instance id and workflow id only.
        /// </summary>
        internal void Delete(DbDynamicsInstance dynamicsInstance, DbWorkflow oldDbWorkflow)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@workflowId", oldDbWorkflow.WorkflowId);
            this.Execute("Workflows_Delete", p);
        }

        /// <summary>
        /// Because of Dapper's default buffering, the returned sequence is complete before the
        /// connection is disposed.
        /// </summary>
        IEnumerable<DbWorkflow> QueryWorkflows(string storedProcedure, DynamicParameters p)
        {
            using (var conn = GetSqlConnection())
            {
                return conn.Query<DbWorkflow>(storedProcedure, p, commandType: CommandType.StoredProcedure);
            }
        }

        IEnumerable<DbWorkflowEvaluated> EvaluateWorkflows(string storedProcedure, DynamicParameters p)
        {
            using (var conn = GetSqlConnection())
            {
                return conn.Query<DbWorkflowEvaluated>(storedProcedure, p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Columns from WorkflowHistoryId onward become the history entry; rows for one workflow
        /// must be adjacent, or the same workflow is added to the result more than once.
        /// </summary>
        List<DbWorkflow> QueryWorkflowsWithHistory(string storedProcedure, DynamicParameters p)
        {
            DbWorkflow current = null;
            var result = new List<DbWorkflow>();
            using (var conn = GetSqlConnection())
            {
             
                conn.Query<DbWorkflow, DbWorkflowHistory, DbWorkflow>(
                  storedProcedure,
                    (w, wh) =>
                    {
                        // A new list entry starts only when WorkflowId differs from the previous
                        // row's, so later rows for the same workflow append to its History.
                        if (current == null || current.WorkflowId != w.WorkflowId)
                        {
                            current = w;
                            current.History = new List<DbWorkflowHistory>();
                            result.Add(current);
                        }
                        // A null history entry, such as a workflow with no matching history row,
                        // still leaves that workflow in the result with an empty History list.
                        if (wh != null)
                        {
                            current.History.Add(wh);
                        }
                        return w;
                    }, p, splitOn: "WorkflowHistoryId",
                    commandType: CommandType.StoredProcedure);
            }
            return result;
        }
    }
}
