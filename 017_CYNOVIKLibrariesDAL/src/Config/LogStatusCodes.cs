/*
 * Loads and saves the log status codes of one log agent through stored procedures, using Dapper on
 * connections supplied by the DataAccess base. The two select methods read rows, and the internal
 * sync methods take the newly submitted list and the previously stored list, then insert, update
 * or delete item by item. Every read, insert and update goes through the private Query helper,
 * which opens a fresh connection per call, so these methods start no transaction of their own.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class LogStatusCodes :  DataAccess
    {
        public LogStatusCodes(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        public List<LogStatusCode> SelectByLogAgent(int logAgentId)
        {
            var p = new DynamicParameters();
            p.Add("@logAgentId", logAgentId);

            return Query(p, "cnfg_LogStatusCodes_SelectByLogAgentId");
        }


        public LogStatusCode SelectById(int logStatusCodeId)
        {
            var p = new DynamicParameters();
            p.Add("@logStatusCodeId", logStatusCodeId);

            // Returns null when no row has this id.
            return Query(p, "cnfg_LogStatusCodes_SelectById").FirstOrDefault();
        }

        #region InsertOrUpdate

        internal void WithoutTransaction_InsertOrUpdate(int logAgentId, List<LogStatusCode> logStatusCodes, List<LogStatusCode> oldLogStatusCodes, Guid correlationId)
        {
            // A null new list means nothing to insert or update, so the database is not touched.
            if (logStatusCodes == null) return;
            if (oldLogStatusCodes == null) oldLogStatusCodes = new List<LogStatusCode>();

            var comparer = new LogStatusCode_Data_Comparer();

            foreach (var logStatusCode in logStatusCodes)
            {


                // A new item whose id is null or matches no old id falls through to Insert; an old
                // entry with a null id makes Value throw, and two old entries with the same id
                // make SingleOrDefault throw.
                var oldLogStatusCode = oldLogStatusCodes.SingleOrDefault(lsc => lsc.LogStatusCodeId.Value == logStatusCode.LogStatusCodeId);

                if (oldLogStatusCode != null)
                {
                    // check for changes
                    if (!comparer.Equals(logStatusCode, oldLogStatusCode))
                    {
                        // Items the data comparer reports as unchanged cause no database call at
                        // all.
                        Update(logAgentId, logStatusCode, correlationId);
                    }
                }
                else
                {
                    Insert(logAgentId, logStatusCode, correlationId);
                }
            }
        }

        #endregion

        #region Delete

        internal void WithoutTransaction_Delete(int logAgentId, List<LogStatusCode> logStatusCodes, List<LogStatusCode> oldLogStatusCodes, Guid correlationId)
        {
            // With nothing stored before, there is nothing to remove.
            if (oldLogStatusCodes == null || oldLogStatusCodes.Count == 0) return;

            var idComparer = new LogStatusCode_Id_Comparer();
            // Except keeps old items whose id is absent from the new list, e.g. old ids {1,2,3}
            // and new {2,3,4} delete only 1; a null new list here throws ArgumentNullException.
            var deleted = oldLogStatusCodes.Except(logStatusCodes, idComparer).ToList();

            foreach (var logStatusCode in deleted)
            {
                Delete(logStatusCode, correlationId);
            }
        }
        #endregion

        #region Stored Procedures

        private LogStatusCode Insert(int logAgentId, LogStatusCode logStatusCode, Guid correlationId)
        {
            var p = CreateDefaultInsertUpdateParameters(logAgentId, logStatusCode, correlationId);           

            // return what has been saved so that we get the latest data from the db
            return Query(p, "cnfg_LogStatusCodes_Insert").Single();
        }

        private LogStatusCode Update(int logAgentId, LogStatusCode logStatusCode, Guid correlationId)
        {
            var p = CreateDefaultInsertUpdateParameters(logAgentId, logStatusCode, correlationId);
            // Only Update passes the id, which picks the row to change; the shared parameters
            // carry no id.
            p.Add("@logStatusCodeId", logStatusCode.LogStatusCodeId);

            // return what has been saved so that we get the latest data from the db
            logStatusCode = Query(p, "cnfg_LogStatusCodes_Update").Single();

            return logStatusCode;
        }


        private void Delete(LogStatusCode logStatusCode, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@logStatusCodeId", logStatusCode.LogStatusCodeId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            // Deletes run through the base Execute, not Query, since no rows are read back.
            Execute(p, "cnfg_LogStatusCodes_Delete");
        }

        private DynamicParameters CreateDefaultInsertUpdateParameters(int logAgentId, LogStatusCode logStatusCode, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@logStatus", logStatusCode.LogStatus);
            p.Add("@logAgentId", logAgentId);
            p.Add("@logStatusCodeType", logStatusCode.LogStatusCodeType);
            p.Add("@description", logStatusCode.Description);
            p.Add("@url", logStatusCode.URL);
            // The cast reads IsActive as declared on ConfigActiveDeletedItem rather than any
            // same-named member on LogStatusCode.
            p.Add("@isActive", ((ConfigActiveDeletedItem)logStatusCode).IsActive);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }

        private List<LogStatusCode> Query(DynamicParameters p, string procedureName)
        {
            using (var conn = GetSqlConnection())
            {
                // ToList reads all rows before the connection is disposed at the end of the using
                // block.
                return conn.Query<LogStatusCode>(procedureName, p, commandType: CommandType.StoredProcedure).ToList();
            }
        }
        #endregion
    }
}
