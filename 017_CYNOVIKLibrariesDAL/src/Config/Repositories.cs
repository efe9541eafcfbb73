/*
 * Looks up single Repository rows by id or by name through stored procedures, with Dapper mapping
 * the rows. Each lookup builds its parameters and goes through the private Query helper, which
 * opens one connection per call.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Repositories : DataAccess
    {
        public Repositories(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        #region Select / Query

        /// <summary>
        /// With error set to true, any call fails to compile; it only forwards to SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public Repository SelectByKey(int repositoryId)
        {
            return SelectById(repositoryId);
        }

        public Repository SelectById(int repositoryId)
        {
            var p = new DynamicParameters();
            p.Add("@repositoryId", repositoryId);

            return Query(p, "cnfg_Repositories_SelectByKey").FirstOrDefault();
        }

        public Repository SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);

            // Returns null when no row matches; if several rows match, only the first one returned
            // is used.
            return Query(p, "cnfg_Repositories_SelectByName").FirstOrDefault();
        }

        #endregion Select / Query

        #region Private helper functions

        private IEnumerable<Repository> Query(DynamicParameters p, string procedureName)
        {
            using (var cn = GetSqlConnection())
            {
                // Default buffering reads all rows before the connection is disposed.
                return cn.Query<Repository>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
        }

        #endregion Private helper functions
    }
}
