/*
 * Stores and reads Dynamics instance records in SQL Server through Dapper stored-procedure calls,
 * each returning rows mapped to DbDynamicsInstance. The constructor probes the connection once and
 * records the outcome in CanConnect; a failed probe is logged and does not throw. Every public and
 * internal method fills a DynamicParameters set and passes it to the private Query helper, which
 * opens its own connection per call. The write methods expect exactly one row back, and the
 * lookups expect at most one.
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
    public class DynamicsInstancesDataAccess : DataAccess
    {
        /// <summary>
        /// Set once by the constructor and never changed afterwards, so it reflects only the
        /// connection probe made at construction time.
        /// </summary>
        private bool canConnect;

        public bool CanConnect
        {
            get
            {
                return canConnect;
            }
        }
        public DynamicsInstancesDataAccess(string connectionString) : base(connectionString)
        {
            try
            {
                // Obtaining and immediately disposing a connection is the probe: any exception
                // here leaves canConnect false instead of failing construction.
                using (GetSqlConnection()) { }
                canConnect = true;
            }
            catch (Exception ex)
            {
                canConnect = false;

                try
                {
                    // The connection string is parsed again only to name the server and database
                    // in the log; TryGetValue leaves a missing key as null, which string.Format
                    // prints as empty text.
                    DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                    builder.ConnectionString = connectionString;
                    object server, denominationDb;
                    builder.TryGetValue("server", out server);
                    builder.TryGetValue("database", out denominationDb);

                    _log.Error(string.Format("Could not connect to {0} on server {1}", denominationDb, server), ex);
                }
                catch
                {
                    // Reached when the connection string itself cannot be parsed, so the log
                    // cannot name the server or database.
                    _log.Error("ConnectionString is not correct formated", ex);
                }
            }
        }


        public DbDynamicsInstance Insert(DbDynamicsInstance item)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@uri", item.Uri);
            p.Add("@version", item.Version);

            // Single throws unless the procedure returns exactly one row, so an insert that yields
            // no row surfaces as an exception rather than a null.
            return Query("DynamicsInstances_Insert", p).Single();
        }
        

        internal DbDynamicsInstance Update(DbDynamicsInstance item)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", item.DynamicsInstanceId);
            p.Add("@uri", item.Uri);
            p.Add("@version", item.Version);

            return Query("DynamicsInstances_Update", p).Single();
        }


        /// <summary>
        /// Only the id is read from item; the new version and check time come from the arguments,
        /// and the stored row as returned by the procedure is the result.
        /// </summary>
        internal DbDynamicsInstance UpdateVersion(DbDynamicsInstance item, string version, DateTimeOffset versionChecked)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", item.DynamicsInstanceId);
            p.Add("@version", version);
            p.Add("@versionChecked", versionChecked);

            return Query("DynamicsInstances_UpdateVersion", p).Single();
        }

        
        internal DbDynamicsInstance UpdateLicense(DbDynamicsInstance item, string licenseTypeId, int licenseAvailableCount, int licenseUsingCount, DateTimeOffset licenseChecked)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", item.DynamicsInstanceId);
            p.Add("@licenseTypeId", licenseTypeId);
            p.Add("@licenseAvailableCount", licenseAvailableCount);
            p.Add("@licenseUsingCount", licenseUsingCount);
            p.Add("@licenseChecked", licenseChecked);

            return Query("DynamicsInstances_UpdateLicense", p).Single();
        }


        public DbDynamicsInstance SelectById(Guid dynamicsInstanceId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@dynamicsInstanceId", dynamicsInstanceId);

            // SingleOrDefault returns null when no row matches, and throws if the procedure
            // returns more than one.
            return Query("DynamicsInstances_SelectById", p).SingleOrDefault();
        }


        public DbDynamicsInstance SelectByUri(string uri)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@uri", uri);

            return Query("DynamicsInstances_SelectByUri", p).SingleOrDefault();
        }


        /// <summary>
        /// Dapper buffers results by default, so the rows are fully read before the using block
        /// disposes the connection and the returned sequence remains usable.
        /// </summary>
        private IEnumerable<DbDynamicsInstance> Query(string storedProcedure, DynamicParameters p)
        {
            using (SqlConnection cnn = GetSqlConnection())
            {
                return cnn.Query<DbDynamicsInstance>(storedProcedure, p, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
