/*
 * Reads and writes DataPower device records through four stored procedures, each mapped by Dapper
 * onto DbDataPower. The constructor tests the connection once and records the result in CanConnect
 * instead of throwing, so callers should check it before use. Insert, Update and the two selects
 * each build their own DynamicParameters and go through the private Query helper. Each returns the
 * first row, or null when the procedure returns none.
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
    public class DataPowerDataAccess : DataAccess
    {
        private bool canConnect;
        public bool CanConnect { get { return canConnect; } }

        /// <summary>
        /// Opening and disposing one connection is the whole test. GetSqlConnection throws on any
        /// failure, and that exception lands in the catch below.
        /// </summary>
        public DataPowerDataAccess(string connectionString)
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
                    // The connection string is parsed here only to build the log message. The keys
                    // are looked up exactly as "server" and "database"; if the string names them
                    // with other keywords, TryGetValue leaves both values null and they print as
                    // empty text.
                    var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                    builder.TryGetValue("server", out object server);
                    builder.TryGetValue("database", out object db);
                    _log.Error(string.Format("Could not connect to {0} on server {1}", db, server), ex);
                }
                catch
                {
                    // Reached when the connection string itself cannot be parsed; the original
                    // connection exception is still attached to the log entry.
                    _log.Error("ConnectionString is not correct formated", ex);
                }
            }
        }

        /// <summary>
        /// Insert a datapower
        /// </summary>
        internal DbDataPower Insert(DpStatusFirmwareVersion2 data, string name, DateTimeOffset lastConnected)
        {
            // The caller supplies lastConnected here, while Update stamps the current time itself.
            var parameters = new DynamicParameters();
            parameters.Add("@name", name);
            parameters.Add("@lastConnected", lastConnected);
            parameters.Add("@serial", data.Serial);
            parameters.Add("@version", data.Version);
            parameters.Add("@build", data.Build);
            parameters.Add("@buildDate", data.BuildDate);
            return Query("DataPowers_Insert", parameters).FirstOrDefault();
        }

        /// <summary>
        /// Update a datapower
        /// </summary>
        internal DbDataPower Update(Guid dataPowerId, DpStatusFirmwareVersion2 data, string name)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dataPowerId", dataPowerId);
            parameters.Add("@name", name);
            // Set on every update to the current time in UTC, with a zero offset.
            parameters.Add("@lastConnected", DateTimeOffset.UtcNow);
            parameters.Add("@serial", data.Serial);
            parameters.Add("@version", data.Version);
            parameters.Add("@build", data.Build);
            parameters.Add("@buildDate", data.BuildDate);
            return Query("DataPowers_Update", parameters).FirstOrDefault();
        }

        /// <summary>
        /// Select by id
        /// </summary>
        internal DbDataPower SelectById(Guid dataPowerId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dataPowerId", dataPowerId);
            return Query("DataPowers_SelectById", parameters).FirstOrDefault();
        }

        /// <summary>
        /// Select by name
        /// </summary>
        internal DbDataPower SelectByName(string name)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@name", name);
            return Query("DataPowers_SelectByName", parameters).FirstOrDefault();
        }

        /// <summary>
        /// Executes a query acording to the stored procedure and parameters given
        /// </summary>
        private IEnumerable<DbDataPower> Query(string storedProcedure, DynamicParameters p)
        {
            // buffered: true reads every row into memory before the using block disposes the
            // connection. With unbuffered results the rows would be read after the connection had
            // closed.
            using (var c = GetSqlConnection())
            {
                return c.Query<DbDataPower>(storedProcedure, p, buffered: true, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
