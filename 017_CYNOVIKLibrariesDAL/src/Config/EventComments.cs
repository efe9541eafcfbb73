/*
 * Looks up single event comment records by id or by name: each lookup puts its argument into
 * Dapper parameters and hands them, with a stored procedure name, to the shared Query helper.
 */
using Dapper;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class EventComments : Base.DataAccess
    {
        #region CRUD

        public EventComments(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }

        /// <summary>
        /// The true flag makes any call to this a compile error; the body only forwards to
        /// SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public EventComment SelectByKey(Int32 eventCommentId)
        {
            return SelectById(eventCommentId);
        }

        public EventComment SelectById(Int32 eventCommentId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@eventCommentId", eventCommentId);

            // FirstOrDefault gives null when the procedure returns no row, and only the first row
            // when it returns several.
            return Query(parameters, "cnfg_EventComments_SelectByKey").FirstOrDefault();
        }

        public EventComment SelectByName(string name)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@name", name);

            // Same null-on-no-match rule as SelectById.
            return Query(parameters, "cnfg_EventComments_SelectByName").FirstOrDefault();
        }

        #endregion CRUD

        #region Helper Methods

        IEnumerable<EventComment> Query(DynamicParameters p, string procedureName)
        {
            using (SqlConnection c = GetSqlConnection())
            {
                // Dapper buffers results by default, so rows are in memory before the using block
                // disposes the connection.
                return c.Query<EventComment>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
        }

        #endregion Helper Methods
    }
}
