using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Dapper;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class SearchFieldDataTypes : DataAccess
    {
        /// <summary>
        /// Constructor for instantiating the SearchFieldDataTypes object
        /// </summary>
        /// <param name="connectionString">The SQL connection string used by the repository</param>
        /// <param name="currentUser">The current user executing updates to the database</param>
        public SearchFieldDataTypes(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        /// <summary>
        /// Returns every field data type from cnfg_SearchFieldDataTypes_SelectAll; an empty table
        /// gives an empty list, never null, because ToList materialises the result before the
        /// connection is disposed.
        /// </summary>
        public IList<SearchFieldDataType> SelectAll()
        {
            IList<SearchFieldDataType> searchFieldDataTypes = null;
            using (SqlConnection db = GetSqlConnection())
            {
                searchFieldDataTypes = db.Query<SearchFieldDataType>("cnfg_SearchFieldDataTypes_SelectAll").ToList();
            }
            return searchFieldDataTypes;
        }
    }
}
