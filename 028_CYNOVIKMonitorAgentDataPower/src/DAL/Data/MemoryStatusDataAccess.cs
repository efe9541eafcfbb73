/*
 * Stores and reads memory readings per device id (usage, total, used, free, requested, held,
 * reserved and installed memory) through stored procedures mapped by Dapper onto
 * DpStatusMemoryStatus. The constructor tests the connection once and records the result in
 * CanConnect instead of throwing, so callers should check it first. Insert writes one reading on
 * its own connection under the default timeout. SelectAll lists all rows for a device id, and
 * Delete runs the delete procedure for an id through the base Execute helper with its 300 second
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using CYNOVIK.MonitorAgent.DataPower.DAL.Base;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;

namespace CYNOVIK.MonitorAgent.DataPower.DAL.Data
{
    public class MemoryStatusDataAccess : DataAccess
    {
        private bool canConnect;
        public bool CanConnect { get { return canConnect; } }

        /// <summary>
        /// A failed test connection is logged and turns into CanConnect being false; no exception
        /// leaves the constructor.
        /// </summary>
        public MemoryStatusDataAccess(string connectionString)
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
                    // The builder is used only to name the server and database in the log entry;
                    // other keyword spellings leave them null.
                    var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                    builder.TryGetValue("server", out object server);
                    builder.TryGetValue("database", out object db);
                    _log.Error(string.Format("Could not connect to {0} on server {1}", db, server), ex);
                }
                catch
                {
                    // Covers a connection string that cannot be parsed at all.
                    _log.Error("ConnectionString is not correct formated", ex);
                }
            }
        }

        /// <summary>
        /// Insert a memory status
        /// </summary>
        internal void Insert(DpStatusMemoryStatus data)
        {
            // Each insert opens and disposes its own connection, so nothing is held open between
            // readings.
            using (var c = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                // The device id is read from the reading object, so it must be filled in before
                // Insert is called.
                p.Add("@dataPowerId", data.DataPowerId);
                p.Add("@usage", data.Usage);
                p.Add("@totalMemory", data.TotalMemory);
                p.Add("@usedMemory", data.UsedMemory);
                p.Add("@freeMemory", data.FreeMemory);
                p.Add("@reqMemory", data.ReqMemory);
                p.Add("@statusHoldMemory", data.StatusHoldMemory);
                p.Add("@reservedMemory", data.ReservedMemory);
                p.Add("@installedMemory", data.InstalledMemory);
                c.Execute("MemoryStatus_Insert", p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Select All memory status by data power id
        /// </summary>
        internal List<DpStatusMemoryStatus> SelectAll(Guid dataPowerId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dataPowerId", dataPowerId);
            // Returns an empty list when no rows match the id.
            return Query("MemoryStatus_SelectAll", parameters).ToList();
        }

        /// <summary>
        /// Delete memory status by data power id
        /// </summary>
        internal void Delete(Guid dataPowerId)
        {
            var p = new DynamicParameters();
            p.Add("@dataPowerId", dataPowerId);
            Execute("MemoryStatus_Delete", p);
        }

        /// <summary>
        /// Executes a query acording to the stored procedure and parameters given
        /// </summary>
        private IEnumerable<DpStatusMemoryStatus> Query(string storedProcedure, DynamicParameters p)
        {
            using (var c = GetSqlConnection())
            {
                // buffered: true is needed here because the connection is disposed as soon as this
                // method returns.
                return c.Query<DpStatusMemoryStatus>(storedProcedure, p, buffered: true, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
