/*
 * Searches, counts, lists, inserts and deletes audit rows in a log database through stored
 * procedures, using the connection and command helpers inherited from DataAccess. The search
 * filters are built once in CreateDefaultParameters. SelectBySearch adds paging and ordering to
 * those filters, while CountBySearch uses them unchanged, so a page and its total match the same
 * rows. The user and function lookups are scoped by log server and database names. When either
 * Insert fails, the error goes to trace output and the Application event log, and is then rethrown
 * wrapped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Api.v4.LogAuditSearch;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.DAL.Log
{
    /// <summary>
    /// Contains data access layer for log audits
    /// </summary>
    public class LogAudits : DataAccess
    {
        public LogAudits(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }

        /// <summary>
        /// Adds paging (the page and its size within this log database) and ordering to the shared
        /// filters; CountBySearch uses the same filters without paging for totals.
        /// </summary>
        public List<LogAudit> SelectBySearch(LogAuditSearchJson searchJson, string server, string database, long numberOfItems, long page)
        {
            // Builds the shared filter set; the paging and ordering values added below are the
            // only difference from CountBySearch.
            var p = CreateDefaultParameters(searchJson, server, database);

            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@orderBy", searchJson.OrderBy);

            // Query already returns buffered rows, so ToList only copies them into a List.
            return Query(p, "Log_LogAudits_SelectBySearch").ToList();
        }

        public int CountBySearch(LogAuditSearchJson searchJson, string server, string database)
        {
            var p = CreateDefaultParameters(searchJson, server, database);

            return Count(p, "Log_LogAudits_CountBySearch");
        }


        /// <summary>
        /// Each result row maps to a single string, so the procedure's first column becomes the
        /// list entries.
        /// </summary>
        public List<string> SelectUsers(string logServerName, string logDatabaseName)
        {
            var p = new DynamicParameters();

            p.Add("@logServerName", logServerName);
            p.Add("@logDatabaseName", logDatabaseName);

            using (var conn = GetSqlConnection())
            {
                return
                    conn.Query<string>("Log_LogAudits_SelectUsers", p,
                        commandType: System.Data.CommandType.StoredProcedure).
                        ToList();
            }
        }

        /// <summary>
        /// Same shape as SelectUsers: server and database narrow the list, and each row yields one
        /// string.
        /// </summary>
        public List<string> SelectFunctions(string server, string database)
        {
            var p = new DynamicParameters();
            p.Add("@logServerName", server);
            p.Add("@logDatabaseName", database);

            using (var conn = GetSqlConnection())
            {
                return
                    conn.Query<string>("Log_LogAudits_SelectFunctions", p,
                        commandType: System.Data.CommandType.StoredProcedure).
                        ToList();
            }
        }

        /// <summary>
        ///     Purges all Log Audits
        /// </summary>
        public virtual void Purge()
        {
            // Failures are rethrown with the base class's DatabaseName and DatabaseServerName,
            // which name the config database rather than a specific log database.
            try
            {
                using (var sqlConnection = GetSqlConnection())
                {
                    // The null cast to SqlParameter picks the single-parameter GetSqlCommand form
                    // instead of the list form used in DeleteByDays, so the procedure runs with no
                    // parameters.
                    using (var sqlCommand = GetSqlCommand(sqlConnection, "Log_LogAudits_PurgeAll", (System.Data.SqlClient.SqlParameter)null))
                        sqlCommand.ExecuteNonQuery();
                }
            }
            catch (Exception exception)
            {
                throw new Exception(
                    $"Failed to purge LogAudits in current log database using config database '{DatabaseName} on database server '{DatabaseServerName}'. \r\nException details: {exception.Message}",
                    exception);
            }
        }

        /// <summary>
        ///     Delets all rows older than X
        /// </summary>
        public int DeleteByDays(int days, string server, string database)
        {
            try
            {
                // Only one command runs, so the sum equals that single scalar result.
                var recordsAffected = 0;

                var paramDays = new System.Data.SqlClient.SqlParameter("@days", System.Data.SqlDbType.Int)
                {
                    Value = days
                };
                var paramLogServerName = new System.Data.SqlClient.SqlParameter("@logServerName", System.Data.SqlDbType.VarChar)
                {
                    Value = server
                };
                var paramLogDatabaseName = new System.Data.SqlClient.SqlParameter("@logdatabaseName", System.Data.SqlDbType.VarChar)
                {
                    Value = database
                };
                // The user from the constructor goes to the procedure together with the age
                // filter.
                var paramDomainUser = new System.Data.SqlClient.SqlParameter("@domainUser", System.Data.SqlDbType.VarChar)
                {
                    Value = currentUser
                };

                using (var sqlConnection = GetSqlConnection())
                {
                    // ExecuteScalar reads the first column of the first row. If no row comes back
                    // it returns null, and Convert.ToInt32 turns that into 0.
                    using (var command = GetSqlCommand(sqlConnection, "Log_LogAudits_DeleteByDays", new List<System.Data.SqlClient.SqlParameter>
                    {
                        paramDays,
                        paramLogServerName,
                        paramLogDatabaseName,
                        paramDomainUser
                    }))
                        recordsAffected += Convert.ToInt32(command.ExecuteScalar());
                }

                return recordsAffected;
            }
            catch (Exception exception)
            {
                // The specific message is replaced by a generic one, but the original exception
                // stays available as the inner exception.
                throw new Exception("Failed to remove audit rows", exception);
            }
        }


        /// <summary>
        ///     Inserts a new Log Audit row.
        /// </summary>
        /// <param name="auditLogText">The audit log text. Max 2000 characters</param> 
        public virtual void Insert(string auditLogText, LogAuditLevel level)
        {
            try
            {
                var p = new DynamicParameters();

                // Per the summary, the text should stay within 2000 characters, and this method
                // does not enforce that itself.
                p.Add("@operation", auditLogText);
                // Dapper sends an enum as its underlying integer value, not as its name.
                p.Add("@level", level);
                p.Add("@domainUser", currentUser);

                Execute(p, "Log_LogAudits_Insert");
            }
            catch (Exception exception)
            {
                // The message holds the level, the operation text and the full exception text
                // including the stack trace, so the event log entry stands on its own.
                var message =
                    string.Format(
                        "Failed to insert Log Audit to Gallerel log database. Level='{0}', Operation='{1}', Exception='{2}'",
                        level,
                        auditLogText,
                        exception.ToString());

                Trace.WriteLine(message);

                // The entry is written under the "Gallerel - Log Audit" source as an Error in the
                // Application log before the wrapped exception is rethrown.
                var eventLog = new EventLog("Application");
                eventLog.Source = "Gallerel - Log Audit";

                eventLog.WriteEntry(message, EventLogEntryType.Error);

                throw new Exception(message, exception);
            }
        }

        public virtual void Insert(LogAudit auditLog)
        {
            try
            {
                var p = new DynamicParameters();

                p.Add("@operation", auditLog.Operation);
                p.Add("@level", auditLog.Level);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", auditLog.CorrelationId);
                p.Add("@status", auditLog.Status);
                p.Add("@source", auditLog.Source);
                p.Add("@function", auditLog.Function);
                p.Add("@requestSource", auditLog.RequestSource);
                p.Add("@duration", auditLog.Duration);

                Execute(p, "Log_LogAudits_Insert");
            }
            catch (Exception exception)
            {
                // auditLog is concatenated through its ToString, so what the message shows depends
                // on LogAudit's own override.
                var message =
                    "Failed to insert Log Audit to Gallerel log database. " + auditLog + ", Exception='" +
                    exception + "'";

                Trace.WriteLine(message);

                var eventLog = new EventLog("Application");
                eventLog.Source = "Gallerel - Log Audit";

                eventLog.WriteEntry(message, EventLogEntryType.Error);

                throw new Exception(message, exception);
            }
        }

        /// <summary>
        /// Builds the filters shared by search and count; each optional filter sends null or an
        /// empty value when unset.
        /// </summary>
        private static DynamicParameters CreateDefaultParameters(LogAuditSearchJson searchJson, string logServerName, string logDatabaseName)
        {
            var p = new DynamicParameters();

            p.Add("@logServerName", logServerName);
            p.Add("@logDatabaseName", logDatabaseName);

            // Aggregate throws on an empty sequence, so the Count check is needed; for example,
            // Levels [Error, Warning] become "Error,Warning" through the enum names.
            if (searchJson.Levels != null && searchJson.Levels.Count > 0)
            {
                string result = searchJson.Levels.Select(l => l.ToString()).Aggregate((v, next) =>
                    $"{v},{next}");

                p.Add("@levels", result);
            }
            else
                p.Add("@levels", null);

            // Functions and users travel as table-valued parameters built by StringArrayTableType,
            // rather than as joined strings like levels.
            StringArrayTableType.AddStringTable(p, searchJson.Functions, "functions");
            StringArrayTableType.AddStringTable(p, searchJson.Users, "users");

            // A null, empty or whitespace-only operation is sent as an empty string, never null.
            p.Add("@operation", string.IsNullOrWhiteSpace(searchJson.Operation) ? "" : searchJson.Operation);

            // The offset is normalised to UTC before sending; for example, 10:00 at +02:00 is sent
            // as 08:00.
            if (searchJson.From.HasValue)
                p.Add("@fromDateTime", searchJson.From.Value.UtcDateTime);
            else
                p.Add("@fromDateTime", null);

            if (searchJson.To.HasValue)
                p.Add("@toDateTime", searchJson.To.Value.UtcDateTime);
            else
                p.Add("@toDateTime", null);

            // The correlation ID is passed unchanged, including null when unset.
            p.Add("@correlationId", searchJson.CorrelationId);
            return p;
        }

        private System.Collections.Generic.IEnumerable<LogAudit> Query(DynamicParameters p, string procedureName)
        {
            // Dapper buffers by default, so all rows are read before the using block disposes the
            // connection and the returned sequence stays usable.
            using (var conn = GetSqlConnection())
            {
                return
                    conn.Query<LogAudit>(procedureName, p,
                        commandType: System.Data.CommandType.StoredProcedure);
            }
        }
    }
}
