/*
 * Stores and reads system usage readings per device id (interval, load and work list) through
 * stored procedures mapped by Dapper onto DpStatusSystemUsage. The constructor tests the
 * connection once and records the result in CanConnect instead of throwing. Insert writes one
 * reading on its own connection under the default timeout. SelectAll lists all rows for a device
 * id, and Delete runs the delete procedure for an id through the base Execute helper with its 300
 * second limit.
 */
using Dapper;
using CYNOVIK.MonitorAgent.DataPower.DAL.Base;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.MonitorAgent.DataPower.DAL.Data
{
    public class SystemUsageDataAccess : DataAccess
    {
        private bool canConnect;
        public bool CanConnect { get { return canConnect; } }

        /// <summary>
        /// Connection failures are logged rather than thrown, so callers must check CanConnect
        /// before use.
        /// </summary>
        public SystemUsageDataAccess(string connectionString)
            : base(connectionString)
        {
            try
            {
                GetSqlConnection().Dispose();
                canConnect = true;
            }
            catch (Exception ex)
            {
                canConnect = false;
                try
                {
                    // Parsed only to name the server and database in the log entry.
                    var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                    builder.TryGetValue("server", out object server);
                    builder.TryGetValue("database", out object db);
                    _log.Error(string.Format("Could not connect to {0} on server {1}", db, server), ex);
                }
                catch
                {
                    // Logged when the connection string itself cannot be parsed.
                    _log.Error("ConnectionString is not correct formated", ex);
                }
            }
        }

        /// <summary>
        /// Insert a system usage data
        /// </summary>
        internal void Insert(DpStatusSystemUsage data)
        {
            using (var c = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                // The device id is taken from the reading, so it must be set before Insert is
                // called.
                p.Add("@dataPowerId", data.DataPowerId);
                p.Add("@interval", data.Interval);
                p.Add("@load", data.Load);
                p.Add("@workList", data.WorkList);
                c.Execute("SystemUsage_Insert", p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Select All system usage by data power id
        /// </summary>
        internal List<DpStatusSystemUsage> SelectAll(Guid dataPowerId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dataPowerId", dataPowerId);
            // An id with no stored readings gives an empty list.
            return Query("SystemUsage_SelectAll", parameters).ToList();
        }

        /// <summary>
        /// Delete system usage by data power id
        /// </summary>
        internal void Delete(Guid dataPowerId)
        {
            var p = new DynamicParameters();
            p.Add("@dataPowerId", dataPowerId);
            // Runs through the base helper, which gives the procedure 300 seconds.
            Execute("SystemUsage_Delete", p);
        }

        /// <summary>
        /// Executes a query acording to the stored procedure and parameters given
        /// </summary>
        private IEnumerable<DpStatusSystemUsage> Query(string storedProcedure, DynamicParameters p)
        {
            using (var c = GetSqlConnection())
            {
                // buffered: true loads every row before the connection is disposed on return.
                return c.Query<DpStatusSystemUsage>(storedProcedure, p, buffered: true, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
