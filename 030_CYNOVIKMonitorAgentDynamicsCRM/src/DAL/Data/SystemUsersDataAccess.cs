/*
 * Reads and writes system users and their audit entries for one Dynamics instance through Dapper
 * stored-procedure calls, scoped by the instance id passed on nearly every call. The constructor
 * probes the connection once and records the result in CanConnect, logging rather than throwing on
 * failure. Plain queries go through QueryUsers and QueryAudits, while the joined queries use
 * Dapper multi-mapping to either group audits under their users or attach a user to each audit.
 * Bulk audit inserts need a DataTable built with CreateSystemUserAuditTableType, filled with rows
 * from CreateDataRowFromSystemUserAudit, and then passed to InsertAudits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Base;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data
{
    public class SystemUsersDataAccess : DataAccess
    {
        /// <summary>
        /// Set once by the constructor's connection probe and never updated, so a later outage is
        /// not reflected here.
        /// </summary>
        private bool canConnect;

        public bool CanConnect
        {
            get
            {
                return canConnect;
            }
        }
        public SystemUsersDataAccess(string connectionString) : base(connectionString)
        {
            try
            {
                // The empty using block is the probe: getting and disposing a connection either
                // succeeds or throws into the catch below.
                using (SqlConnection cnn = GetSqlConnection())
                {
                }
                canConnect = true;
            }
            catch (Exception ex)
            {
                canConnect = false;

                try
                {
                    // Parsing only serves the log message; a missing server or database key leaves
                    // the value null and it prints as empty.
                    DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                    builder.ConnectionString = connectionString;
                    object server, denominationDb;
                    builder.TryGetValue("server", out server);
                    builder.TryGetValue("database", out denominationDb);

                    _log.Error(string.Format("Could not connect to {0} on server {1}", denominationDb, server), ex);
                }
                catch
                {
                    // Used when the connection string is too malformed for the builder to parse.
                    _log.Error("ConnectionString is not correct formated", ex);
                }
            }
        }


        public DbSystemUser Insert(DbDynamicsInstance instance, DbSystemUser systemUser)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@systemUserId", systemUser.SystemUserId);
            p.Add("@username", systemUser.Username);
            p.Add("@fullName", systemUser.FullName);
            p.Add("@createdOn", systemUser.CreatedOn);
            p.Add("@isDisabled", systemUser.IsDisabled);
            p.Add("@isLicensed", systemUser.IsLicensed);

            // Single throws unless exactly one row comes back, so a failed insert surfaces as an
            // exception.
            return QueryUsers("SystemUsers_Insert", p).Single();
        }


        internal DbSystemUser Update(DbDynamicsInstance instance, DbSystemUser systemUser)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@systemUserId", systemUser.SystemUserId);
            p.Add("@username", systemUser.Username);
            p.Add("@fullName", systemUser.FullName);
            p.Add("@createdOn", systemUser.CreatedOn);
            p.Add("@isDisabled", systemUser.IsDisabled);
            p.Add("@isLicensed", systemUser.IsLicensed);
            // Unlike Insert, Update also sends the deleted flag, so an update can mark or unmark a
            // user as deleted.
            p.Add("@isDeleted", systemUser.IsDeleted);

            return QueryUsers("SystemUsers_Update", p).Single();
        }


        public DbSystemUser SelectById(DbDynamicsInstance instance, Guid systemUserId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@systemUserId", systemUserId);

            // Returns null when the user is not found for this instance, and throws if more than
            // one row matches.
            return QueryUsers("SystemUsers_SelectById", p).SingleOrDefault();
        }


        /// <summary>
        /// Only the instance varies between calls; the disabled, licensed and audit-count filters
        /// are fixed values, and grouping in QueryUsersWithAudits gives each returned user its own
        /// audit list.
        /// </summary>
        public List<DbSystemUser> Select_ActionLastLogin(DbDynamicsInstance dynamicsInstance)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@isDisabled", false);
            p.Add("@isLicensed", true);
            p.Add("@numberOfAudits", 1);

            return QueryUsersWithAudits("SystemUsers_SystemUsersAudits_SelectAll", p).ToList();
        }


        internal List<DbSystemUserAudit> Select_ActionLast7Days(DbDynamicsInstance dynamicsInstance)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@isDisabled", false);
            p.Add("@isLicensed", true);
            // Going back six days and then to midnight covers today plus the six days before it,
            // seven calendar days in UTC; at 15:00 UTC on a Friday the start is 00:00 UTC on the
            // previous Saturday.
            p.Add("@createdOnStart", GetStartOfDay(DateTimeOffset.UtcNow.AddDays(-6)));

            return QueryAuditsWithUsers("SystemUsersAudits_SystemUsers_SelectAll", p).ToList();
        }


        public static DateTimeOffset GetStartOfDay(DateTimeOffset dateTime)
        {
            // Keeps the input's offset, so the result is midnight in that offset rather than in
            // UTC.
            DateTimeOffset input = new DateTimeOffset(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, 0, dateTime.Offset);
            return input;
        }


        public static DateTimeOffset GetEndOfDay(DateTimeOffset dateTime)
        {
            // Returns the last whole millisecond of the same calendar day, 23:59:59.999, in the
            // input's offset.
            DateTimeOffset input = new DateTimeOffset(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59, 999, dateTime.Offset);
            return input;
        }


        public List<DbSystemUser> SelectAll(DbDynamicsInstance dynamicsInstance)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);

            return QueryUsers("SystemUsers_SelectAll", p).ToList();
        }


        public void Delete(DbDynamicsInstance dynamicsInstance, DbSystemUser systemUser)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@systemUserId", systemUser.SystemUserId);

            Execute("SystemUsers_Delete", p);
        }


        public DateTimeOffset SelectAuditLastCreatedOn(DbDynamicsInstance dynamicsInstance)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);

            using (SqlConnection cnn = GetSqlConnection())
            {
                // With no rows, SingleOrDefault yields default(DateTimeOffset), which is
                // DateTimeOffset.MinValue at offset zero, not null; callers must treat that value
                // as meaning no audit.
                return cnn.Query<DateTimeOffset>("SystemUsersAudits_SelectLastCreatedOn",
                    p,
                    commandType: CommandType.StoredProcedure).SingleOrDefault();
            }
        }


        internal List<DbSystemUserAudit> SelectAuditsByCreatedOn(DbDynamicsInstance dynamicsInstance, DateTimeOffset createdOn)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            p.Add("@createdOn", createdOn);

            return QueryAudits("SystemUsersAudits_SelectByCreatedOn", p).ToList();
        }


        public void CleanupAudit(DbDynamicsInstance dynamicsInstance, TimeSpan timeSpan)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstance.DynamicsInstanceId);
            // The cutoff is measured back from now; a 30-day span gives a cutoff 30 days before
            // the current UTC time, and a negative span would put it in the future.
            p.Add("@cleanDateTime", DateTimeOffset.UtcNow.Subtract(timeSpan));

            Execute("SystemUsersAudits_Cleanup", p);
        }


        public DbSystemUserAudit InsertAudit(DbDynamicsInstance instance, DbSystemUserAudit systemUserAudit)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", instance.DynamicsInstanceId);
            p.Add("@systemUserId", systemUserAudit.SystemUserId_Internal);
            p.Add("@systemUsersAuditId", systemUserAudit.SystemUsersAuditId);
            p.Add("@createdOn", systemUserAudit.CreatedOn);
            p.Add("@action", systemUserAudit.Action);
            p.Add("@operation", systemUserAudit.Operation);
            p.Add("@logText", systemUserAudit.LogText);

            // Uses the internal user id field of the audit, not a user object, and expects the
            // procedure to return exactly one inserted row.
            return QueryAudits("SystemUsersAudits_Insert", p).Single();
        }


        private IEnumerable<DbSystemUser> QueryUsers(string storedProcedure, DynamicParameters p)
        {
            using (SqlConnection cnn = GetSqlConnection())
            {
                // Dapper buffers by default, so rows are materialised before the connection is
                // disposed.
                return cnn.Query<DbSystemUser>(storedProcedure, p, commandType: CommandType.StoredProcedure);
            }
        }


        /// <summary>
        /// Rows for one user must arrive next to each other: a new user object starts only when the
        /// user id changes from the previous row, so rows U1+A1, U1+A2, U2 with no audit produce U1
        /// with two audits and U2 with an empty list, while interleaved rows would list the same
        /// user twice.
        /// </summary>
        private IEnumerable<DbSystemUser> QueryUsersWithAudits(string storedProcedure, DynamicParameters p)
        {
            DbSystemUser current = null;
            List<DbSystemUser> result = new List<DbSystemUser>();

            using (SqlConnection cnn = GetSqlConnection())
            {
                // Columns from SystemUsersAuditId onward map to the audit and earlier columns to
                // the user; the map's return value is ignored because users are collected in
                // result.
                cnn.Query<DbSystemUser, DbSystemUserAudit, DbSystemUser>(storedProcedure,
                    (su, sua) =>
                    {
                        if (current == null || current.SystemUserId != su.SystemUserId)
                        {
                            current = su;
                            current.Audits = new List<DbSystemUserAudit>();
                            result.Add(current);
                        }
                        // A null audit means the row carried a user without an audit, so the user
                        // is still listed with an empty Audits list.
                        if (sua != null)
                        {
                            current.Audits.Add(sua);
                        }
                        return current;
                    },
                    p,
                    splitOn: "SystemUsersAuditId",
                    commandType: CommandType.StoredProcedure);
            }

            return result;
        }


        /// <summary>
        /// Each row becomes one audit with its own user attached; no grouping happens, so several
        /// audits of one user each get a separate user object.
        /// </summary>
        private IEnumerable<DbSystemUserAudit> QueryAuditsWithUsers(string storedProcedure, DynamicParameters p)
        {
            DbSystemUserAudit current = null;
            List<DbSystemUserAudit> result = new List<DbSystemUserAudit>();

            using (SqlConnection cnn = GetSqlConnection())
            {
                // Columns from SystemUserId onward map to the user, so the procedure's audit
                // columns must come before that column.
                cnn.Query<DbSystemUserAudit, DbSystemUser, DbSystemUserAudit>(storedProcedure,
                    (sua, su) =>
                    {
                        current = sua;
                        current.SystemUser = su;
                        result.Add(current);
                        return current;
                    },
                    p,
                    splitOn: "SystemUserId",
                    commandType: CommandType.StoredProcedure);
            }

            return result;
        }


        /// <summary>
        /// The instance id is carried in each row's DynamicsInstanceId column rather than taken
        /// from the dynamicsInstance argument; the table's columns must match what the procedure's
        /// table-valued parameter expects.
        /// </summary>
        internal void InsertAudits(DbDynamicsInstance dynamicsInstance, DataTable data)
        {
            using (SqlConnection cnn = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@data", data.AsTableValuedParameter());

                cnn.Execute("SystemUsersAudits_BulkInsert", p, commandType: CommandType.StoredProcedure);
            }
        }


        internal static DataTable CreateSystemUserAuditTableType()
        {
            // Column names, order and types form the shape of the table-valued parameter sent by
            // InsertAudits; changing one here requires the same change on the server side.
            DataTable data = new DataTable();
            data.Columns.Add(new DataColumn("DynamicsInstanceId", typeof(Guid)));
            data.Columns.Add(new DataColumn("SystemUserId", typeof(Guid)));
            data.Columns.Add(new DataColumn("SystemUsersAuditId", typeof(Guid)));
            data.Columns.Add(new DataColumn("CreatedOn", typeof(DateTimeOffset)));
            data.Columns.Add(new DataColumn("Action", typeof(int)));
            data.Columns.Add(new DataColumn("Operation", typeof(int)));
            data.Columns.Add(new DataColumn("LogText", typeof(string)) { AllowDBNull = true });

            return data;
        }


        internal static DataRow CreateDataRowFromSystemUserAudit(DataTable data, Guid dynamicsInstanceId, DbSystemUserAudit systemUserAudit)
        {
            // NewRow gives a row with this table's schema but does not add it; the caller must add
            // it to data.Rows before calling InsertAudits.
            DataRow row = data.NewRow();
            row["DynamicsInstanceId"] = dynamicsInstanceId;
            row["SystemUserId"] = systemUserAudit.SystemUserId_Internal;
            row["SystemUsersAuditId"] = systemUserAudit.SystemUsersAuditId;
            row["CreatedOn"] = systemUserAudit.CreatedOn;
            row["Action"] = systemUserAudit.Action;
            row["Operation"] = systemUserAudit.Operation;

            // A null LogText is stored as DBNull so the nullable LogText column sends a database
            // NULL.
            if (systemUserAudit.LogText != null)
            {
                row["LogText"] = systemUserAudit.LogText;
            }
            else
            {
                row["LogText"] = DBNull.Value;
            }

            return row;
        }


        private IEnumerable<DbSystemUserAudit> QueryAudits(string storedProcedure, DynamicParameters p)
        {
            using (SqlConnection cnn = GetSqlConnection())
            {
                // Buffered by Dapper's default, so the returned sequence is complete before the
                // connection closes.
                return cnn.Query<DbSystemUserAudit>(storedProcedure, p, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
