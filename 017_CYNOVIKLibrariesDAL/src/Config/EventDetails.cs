/*
 * Reads single event detail records by id or by name through stored procedures. Each lookup builds
 * its Dapper parameters and hands them to a shared private helper, which runs the procedure on a
 * fresh connection and maps the rows to EventDetail.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class EventDetails : DataAccess
    {
        public EventDetails(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }

        /// <summary>
        /// Marked obsolete as an error, so any call to it fails to compile; it only forwards to
        /// SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public EventDetail SelectByKey(int eventDetailId)
        {
            return SelectById(eventDetailId);
        }
        
        public EventDetail SelectById(int eventDetailId)
        {
            var p = new DynamicParameters();
            p.Add("@eventDetailId", eventDetailId);
            // FirstOrDefault keeps the first row when the procedure returns several, and gives
            // null when it returns none.
            return Query(p, "cnfg_EventDetails_SelectByKey").FirstOrDefault();
        }

        public EventDetail SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);
            return Query(p, "cnfg_EventDetails_SelectByName").FirstOrDefault();
        }

        private IEnumerable<EventDetail> Query(DynamicParameters p, string procedureName)
        {
            using (SqlConnection conn = GetSqlConnection())
                return conn.Query<EventDetail>(procedureName, p, commandType: CommandType.StoredProcedure);
        }
    }
}
