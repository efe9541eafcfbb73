/*
 * Reads and writes processing-step records for one Dynamics instance through stored procedures,
 * using Dapper to map result rows onto the model types. The constructor checks the connection
 * string once and records the outcome in CanConnect, so callers can test it before issuing
 * queries. Plain selects, inserts and updates go through QueryProcessingSteps, and evaluated
 * results go through EvaluateProcessingSteps. The history select goes through
 * QueryProcessingStepsWithHistory, which folds joined step and history rows into one step object
 * that carries its list of history entries.
 */
using Dapper;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Base;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data
{
    using Models.Database;
    using Models.Database.Extentions;
    using Models.Enums;
    public class ProcessingStepDataAccess : DataAccess
    {
        /// <summary>
        /// Set only in the constructor; true means a connection could be obtained and disposed
        /// without an exception at construction time.
        /// </summary>
        private bool canConnect;
        public bool CanConnect { get { return canConnect; } }

        public ProcessingStepDataAccess(string connectionString) : base(connectionString)
        {
            try
            {
                // The connection is obtained and disposed straight away, only to see whether that
                // throws; any exception falls through to the catch and marks the instance as
                // unable to connect.
                using (GetSqlConnection()) { }
                canConnect = true;
            }
            catch
            {
                canConnect = false;
                // This inner try exists only to log a warning; if the connection string cannot be
                // parsed, the failure is swallowed so the constructor still completes with
                // canConnect false.
                try
                {
                    var builder = new System.Data.Common.DbConnectionStringBuilder();
                    builder.ConnectionString = connectionString;
                    var server = (object)null;
                    // TryGetValue leaves the value null when the key is absent, in which case
                    // string.Format prints an empty string in that slot of the warning.
                    builder.TryGetValue("server", out server);
                    var database = (object)null;
                    builder.TryGetValue("database", out database);
                    _log.Warn(string.Format("Could not connect to {0} on server {1}", database, server));
                }
                catch { }
            }
        }

        /// <summary>
        /// The completion cutoff is passed to the stored procedure as is; each returned step gets
        /// its History list filled from the joined rows.
        /// </summary>
        internal List<DbProcessingStep> SelectAllWithHistory(DbDynamicsInstance instance, DateTimeOffset completedOn)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@completedOn", completedOn);
            return QueryProcessingStepsWithHistory("ProcessingSteps_WorkflowHistory_SelectAll", p).ToList();
        }

        public List<DbProcessingStep> SelectAll(DbDynamicsInstance instance)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            return QueryProcessingSteps("ProcessingSteps_SelectAll", p).ToList();
        }


        /// <summary>
        /// Single() throws if the procedure returns no row or more than one, so the insert
        /// procedure must return exactly the stored row.
        /// </summary>
        internal DbProcessingStep Insert(DbDynamicsInstance instance, DbProcessingStep item)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@processingStepId", item.ProcessingStepId);
            p.Add("@name", item.Name);
            p.Add("@description", item.Description);
            p.Add("@solutionName", item.SolutionName);
            p.Add("@version", item.Version);
            p.Add("@createdOn", item.CreatedOn);
            p.Add("@solutionId", item.SolutionId);
            p.Add("@enabled", item.Enabled);
            p.Add("@isAsynchronous", item.IsAsynchronous);
            return QueryProcessingSteps("ProcessingSteps_Insert", p).Single();
        }

        /// <summary>
        /// Unlike Insert, this also sends the IsDeleted flag, so an update can mark a step deleted
        /// or restore it; Single() again requires exactly one returned row.
        /// </summary>
        internal DbProcessingStep Update(DbDynamicsInstance instance, DbProcessingStep item)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@processingStepId", item.ProcessingStepId);
            p.Add("@name", item.Name);
            p.Add("@description", item.Description);
            p.Add("@solutionName", item.SolutionName);
            p.Add("@version", item.Version);
            p.Add("@createdOn", item.CreatedOn);
            p.Add("@solutionId", item.SolutionId);
            p.Add("@enabled", item.Enabled);
            p.Add("@isAsynchronous", item.IsAsynchronous);
            p.Add("@isDeleted", item.IsDeleted);
            return QueryProcessingSteps("ProcessingSteps_Update", p).Single();
        }

        /// <summary>
        /// Only the instance id and step id are sent; the procedure is run through the base class
        /// Execute, and nothing is returned.
        /// </summary>
        internal void Delete(DbDynamicsInstance dynamicsInstance, DbProcessingStep oldDbWorkflow)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@processingStepId", oldDbWorkflow.ProcessingStepId);
            this.Execute("ProcessingSteps_Delete", p);
        }

        /// <summary>
        /// Dapper buffers query results by default, so the rows are read into memory before the
        /// using block disposes the connection.
        /// </summary>
        IEnumerable<DbProcessingStep> QueryProcessingSteps(string storedProcedure, DynamicParameters p)
        {
            using (var conn = GetSqlConnection())
            {
                return conn.Query<DbProcessingStep>(storedProcedure, p, commandType: CommandType.StoredProcedure);
            }
        }

        IEnumerable<DbProcessingStepEvaluated> EvaluateProcessingSteps(string storedProcedure, DynamicParameters p)
        {
            using (var conn = GetSqlConnection())
            {
                return conn.Query<DbProcessingStepEvaluated>(storedProcedure, p, commandType: CommandType.StoredProcedure);
            }
        }


        /// <summary>
        /// Joined rows are folded into parent objects: columns from WorkflowHistoryId onward map to
        /// the history entry, and earlier columns map to the step.
        /// </summary>
        IEnumerable<DbProcessingStep> QueryProcessingStepsWithHistory(string storedProcedure, DynamicParameters p)
        {
            DbProcessingStep current = null;
            var result = new List<DbProcessingStep>();
            using (var conn = GetSqlConnection())
            {
                conn.Query<DbProcessingStep, DbWorkflowHistory, DbProcessingStep>(
                  storedProcedure,
                    (ps, wh) =>
                    {
                        // A new step starts only when the id changes from the previous row, so
                        // rows for one step must arrive next to each other. For example, rows
                        // (A,h1), (A,h2), (B,none) give A with two entries and B with an empty
                        // list; if they came as (A,h1), (B,h2), (A,h3), A would appear twice.
                        if (current == null || current.ProcessingStepId != ps.ProcessingStepId)
                        {
                            current = ps;
                            current.History = new List<DbWorkflowHistory>();
                            result.Add(current);
                        }
                        // Dapper passes null here when the split column is null, which keeps a
                        // step that has no history in the result with an empty list.
                        if (wh != null)
                        {
                            current.History.Add(wh);
                        }
                        // The value returned to Dapper is not used; the result is built in the
                        // captured list instead.
                        return ps;
                    }, p, splitOn: "WorkflowHistoryId",
                    commandType: CommandType.StoredProcedure);
            }
            return result;
        }

        /// <summary>
        /// The filtering flags and cutoff go to the procedure, which does the evaluation and
        /// returns one evaluated row shape instead of step and history pairs.
        /// </summary>
        internal List<DbProcessingStepEvaluated> SelectAllWithEvaluatedHistory(DbDynamicsInstance dynamicsInstance, DateTimeOffset completedOn
            , bool includeSuspendedWaiting, bool includeWaitingForResources)
        {
            var p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@completedOn", completedOn);
            p.Add("@includeSuspendedWaiting", includeSuspendedWaiting);
            p.Add("@includeWaitingForResources", includeWaitingForResources);
            return EvaluateProcessingSteps("ProcessingSteps_WorkflowHistory_SelectAndEvaluate", p).ToList();
        }
    }
}
