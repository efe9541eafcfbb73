/*
 * Looks up one resource detail by id through a stored procedure, mapping the rows to
 * ResourceDetail with Dapper on a connection that is disposed after the buffered read.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class ResourceDetails : DataAccess
    {
        public ResourceDetails(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }

        public ResourceDetail SelectById(int resourceDetailId)
        {
            var p = new DynamicParameters();
            p.Add("@resourceDetailId", resourceDetailId);
            // FirstOrDefault takes the first row when several come back, and gives null for none.
            return Query(p, "cnfg_ResourceDetails_SelectById").FirstOrDefault();
        }
        private IEnumerable<ResourceDetail> Query(DynamicParameters p, string procedureName)
        {
            using (SqlConnection conn = GetSqlConnection())
                return conn.Query<ResourceDetail>(procedureName, p, commandType: CommandType.StoredProcedure);
        }
    }
}
