/*
 * Stores and reads filesystem space readings per device id (free and total values for encrypted,
 * temporary and internal storage) through stored procedures that Dapper maps onto
 * DpStatusFilesystemStatus. The constructor tests the connection once and records the result in
 * CanConnect instead of throwing. Insert writes one reading on its own connection under the
 * default timeout. SelectAll returns every stored row for a device id. Delete runs the delete
 * procedure for an id through the base Execute helper.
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
    public class FilesystemStatusDataAccess : DataAccess
    {
        private bool canConnect;
        public bool CanConnect { get { return canConnect; } }

        /// <summary>
        /// Never throws on a failed connection: it logs the error and leaves CanConnect false.
        /// </summary>
        public FilesystemStatusDataAccess(string connectionString)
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
                    // Parsed only for the log message; server and database are found only under
                    // exactly those keyword names.
                    var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                    builder.TryGetValue("server", out object server);
                    builder.TryGetValue("database", out object db);
                    _log.Error(string.Format("Could not connect to {0} on server {1}", db, server), ex);
                }
                catch
                {
                    _log.Error("ConnectionString is not correct formated", ex);
                }
            }
        }

        /// <summary>
        /// Insert a filesystem status data
        /// </summary>
        internal void Insert(DpStatusFilesystemStatus data)
        {
            // The connection is opened before the parameters are built, so a failed open throws
            // before anything is sent.
            using (var c = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                // The device id comes from the reading itself, so it must be set on data before
                // Insert is called.
                p.Add("@dataPowerId", data.DataPowerId);
                p.Add("@freeEncrypted", data.FreeEncrypted);
                p.Add("@totalEncrypted", data.TotalEncrypted);
                p.Add("@freeTemporary", data.FreeTemporary);
                p.Add("@totalTemporary", data.TotalTemporary);
                p.Add("@freeInternal", data.FreeInternal);
                p.Add("@totalInternal", data.TotalInternal);
                c.Execute("FilesystemStatus_Insert", p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Select All filesystem status by data power id
        /// </summary>
        internal List<DpStatusFilesystemStatus> SelectAll(Guid dataPowerId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dataPowerId", dataPowerId);
            // ToList copies the buffered rows; an id with no rows yields an empty list, not null.
            return Query("FilesystemStatus_SelectAll", parameters).ToList();
        }

        /// <summary>
        /// Delete filesystem status by data power id
        /// </summary>
        internal void Delete(Guid dataPowerId)
        {
            var p = new DynamicParameters();
            p.Add("@dataPowerId", dataPowerId);
            // Unlike Insert, this goes through the base helper, which gives the procedure 300
            // seconds.
            Execute("FilesystemStatus_Delete", p);
        }

        /// <summary>
        /// Executes a query acording to the stored procedure and parameters given
        /// </summary>
        private IEnumerable<DpStatusFilesystemStatus> Query(string storedProcedure, DynamicParameters p)
        {
            using (var c = GetSqlConnection())
            {
                // Buffered, so all rows are loaded before the connection is disposed on return.
                return c.Query<DpStatusFilesystemStatus>(storedProcedure, p, buffered: true, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
