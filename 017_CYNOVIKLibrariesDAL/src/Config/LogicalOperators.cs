/*
 * Reads all logical operators from SQL Server by running a stored procedure through Dapper and
 * mapping each row to LogicalOperator. SelectAll passes no parameters to the Query helper, which
 * opens a new connection on each call.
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
    public class LogicalOperators : DataAccess
    {
        public LogicalOperators(string connectionString)
            : base(connectionString, "")
        {

        }

        public IList<LogicalOperator> SelectAll()
        {
            return Query(null, "cnfg_LogicalOperators_SelectAll").ToList();
        }

        #region Helpers

        #region Query

        protected IEnumerable<LogicalOperator> Query(DynamicParameters p, string procedureName)
        {
            // Dapper buffers rows by default, so the sequence is fully read before the using block
            // disposes the connection.
            using (SqlConnection connection = GetSqlConnection())
                return connection.Query<LogicalOperator>(
                    procedureName,
                    p,
                    commandType: CommandType.StoredProcedure);
        }

        #endregion

        #endregion
    }
}
