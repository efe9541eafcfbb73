/*
 * Loads mathematical operators from SQL Server through Dapper stored procedures, either all of
 * them or only those for one search field data type. Both SelectAll overloads pass a procedure
 * name and optional parameters to Query, which opens a connection per call and returns a list.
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
    public class MathematicalOperators : DataAccess
    {
        public MathematicalOperators(string connectionString)
            : base(connectionString, "")
        {

        }

        public MathematicalOperators(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }


        public List<MathematicalOperator> SelectAll()
        {
            return Query(null, "cnfg_MathematicalOperators_SelectAll");
        }

        /// <summary>
        /// Filters by the type's SearchFieldDataTypeId; a null searchFieldDataType throws before
        /// any database call.
        /// </summary>
        public List<MathematicalOperator> SelectAll(SearchFieldDataType searchFieldDataType)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@searchFieldDataTypeId", searchFieldDataType.SearchFieldDataTypeId);
            return Query(p, "cnfg_MathematicalOperators_SelectByDataTypeKey");
        }

        #region Helpers

        #region Query

        protected List<MathematicalOperator> Query(DynamicParameters p, string procedureName)
        {
            // ToList runs inside the using block, so rows are read while the connection is still
            // open.
            using (SqlConnection connection = GetSqlConnection())
                return connection.Query<MathematicalOperator>(
                    procedureName,
                    p,
                    commandType: CommandType.StoredProcedure).ToList();
        }

        #endregion

        #endregion
    }
}
