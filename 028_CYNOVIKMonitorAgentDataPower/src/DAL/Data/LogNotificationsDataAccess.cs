/*
 * Stores and reads DataPower log notifications by calling stored procedures through Dapper, using
 * connections from the inherited DataAccess helpers. The constructor tries one connection, keeps
 * the result in CanConnect, and logs the server and database if it fails. Each insert binds the
 * item's fields to named parameters and returns the single row the procedure sends back. The count
 * and the paged select share one parameter builder that turns a notification rule into optional
 * filters, so both filter the same way. Cleanup runs the notification and internal-notification
 * purge procedures in turn with the same retention value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using CYNOVIK.MonitorAgent.DataPower.DAL.Base;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;
using CYNOVIK.MonitorAgent.DataPower.Models.Settings;

namespace CYNOVIK.MonitorAgent.DataPower.DAL.Data
{
    public class LogNotificationsDataAccess : DataAccess
    {
        private bool canConnect;
        public bool CanConnect
        {
            get
            {
                return canConnect;
            }
        }

        /// <summary>
        /// Opening and disposing a connection here makes a bad connection string or an unreachable
        /// server show up when the object is built rather than at the first query; the exception is
        /// logged and swallowed, so the object still exists with CanConnect false.
        /// </summary>
        public LogNotificationsDataAccess(string connectionString) : base(connectionString)
        {
            try {
                using (GetSqlConnection()) { } // warming up
                canConnect = true;
            } catch (Exception ex) {
                canConnect = false;
                try {
                    // The builder parses the string only to pull the server and database keys for
                    // the log message; its key lookup is case-insensitive, a missing key leaves
                    // the value null (string.Format prints that as empty), and a parse failure
                    // falls to the inner catch.
                    var SqlCsb = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
                    object source;
                    object InitialCatalog;
                    SqlCsb.TryGetValue("server", out source);
                    SqlCsb.TryGetValue("database", out InitialCatalog);
                    _log.Error(string.Format("Could not connect to {0} on server {1}", InitialCatalog, source), ex);
                } catch {
                    _log.Error(string.Format("ConnectionString is not correct formated ({0})", connectionString), ex);
                }
            }
        }

        /// <summary>
        /// Single() throws if the procedure returns no row or more than one, so
        /// LogNotifications_Insert must select back exactly the inserted row.
        /// </summary>
        public DpLogNotification Insert(DpLogNotification item)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dataPowerId", item.DataPowerId);
            p.Add("@type", item.Type);
            p.Add("@severity", item.Severity);
            p.Add("@logDateTime", item.LogDateTime);
            p.Add("@object", item.Object);
            p.Add("@objectName", item.ObjectName);
            p.Add("@transId", item.TransId);
            p.Add("@text", item.Text);
            p.Add("@domain", item.Domain);
            p.Add("@eventCode", item.EventCode);

            return Query("LogNotifications_Insert", p).Single();
        }

        internal void CleanupAllNotifications(int daysToKeepNotifications)
        {
            var p = new DynamicParameters();
            p.Add("@daysToKeepNotifications", daysToKeepNotifications);

            Execute("LogNotifications_Cleanup", p);
            Execute("LogInternalNotifications_Cleanup", p);
        }

        /// <summary>
        /// Mirrors the other overload for internal notifications, which carry no Object or
        /// ObjectName; the returned row is still mapped to DpLogNotification and must be exactly
        /// one row.
        /// </summary>
        public DpLogNotification Insert(DpLogInternalNotification item)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dataPowerId", item.DataPowerId);
            p.Add("@type", item.Type);
            p.Add("@severity", item.Severity);
            p.Add("@logDateTime", item.LogDateTime);
            p.Add("@transId", item.TransId);
            p.Add("@text", item.Text);
            p.Add("@domain", item.Domain);
            p.Add("@eventCode", item.EventCode);
            return Query("LogInternalNotifications_Insert", p).Single();
        }

        public int CountByCodeAndTime(Guid dataPowerId, DateTime logDateTime, DataPowerNotificationRule dataPowerRule)
        {
            DynamicParameters p = ParamtersCodeAndTime(dataPowerId, logDateTime, dataPowerRule);
            return Count("LogNotifications_CountAll", p);
        }

        /// <summary>
        /// page and numberOfItems go to LogNotifications_SelectAll unchecked, so their range and
        /// base are whatever that procedure expects.
        /// </summary>
        public List<DpLogNotification> SelectByCodeAndTime(Guid dataPowerId, DateTime logDateTime, DataPowerNotificationRule dataPowerRule, int page, int numberOfItems)
        {            
            DynamicParameters p = ParamtersCodeAndTime(dataPowerId, logDateTime, dataPowerRule);
            p.Add("@page", page);
            p.Add("@numberOfItems", numberOfItems);
            return Query("LogNotifications_SelectAll", p).ToList();
        }

        private static DynamicParameters ParamtersCodeAndTime(Guid dataPowerId, DateTime logDateTime, DataPowerNotificationRule dataPowerRule)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dataPowerId", dataPowerId);
            p.Add("@logDateTime", logDateTime);

            if (dataPowerRule.Type.HasValue)
                p.Add("@type", dataPowerRule.Type);

            if (!string.IsNullOrWhiteSpace(dataPowerRule.EventCode))
                p.Add("@eventCode", dataPowerRule.EventCode);

            if (!string.IsNullOrWhiteSpace(dataPowerRule.Domain))
                p.Add("@domain", dataPowerRule.Domain);

            if (!string.IsNullOrWhiteSpace(dataPowerRule.Text))
                p.Add("@text", dataPowerRule.Text);

            return p;
        }

        /// <summary>
        /// Every read in this class goes through here. Each call uses its own connection from
        /// GetSqlConnection and disposes it before returning.
        /// </summary>
        private IEnumerable<DpLogNotification> Query(string storedProcedure, DynamicParameters p)
        {
            using (var conn = GetSqlConnection())
            {
                var result = conn.Query<DpLogNotification>(storedProcedure, param: p, commandType: CommandType.StoredProcedure);
                return result;
            }
        }
    }
}
