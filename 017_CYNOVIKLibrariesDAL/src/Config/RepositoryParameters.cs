/*
 * Reads and writes configuration key-value records through stored procedures, and Dapper maps the
 * result rows onto RepositoryParameter objects. Each public method builds a DynamicParameters set,
 * names one cnfg_RepositoryParameters procedure and passes both to the private Query helper,
 * except Delete, which goes through the inherited Execute. Insert and Update share one parameter
 * builder, so both send the same key, value, data type, description, acting user and correlation
 * id, and Update then adds the record id. The user given to the constructor is sent as @domainUser
 * on every write.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Type: Repository
    /// Name: RepositoryParameters
    /// Description:
    /// </summary>
    public class RepositoryParameters : DataAccess
    {
        /// <summary>
        /// Method: Constructor
        /// Description:
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="currentUser"></param>
        public RepositoryParameters(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        { }

        /// <summary>
        /// Method: SelectAll
        /// Description:
        /// </summary>
        /// <returns></returns>
        public List<RepositoryParameter> SelectAll()
        {
            // No filter is sent, so the procedure alone decides which rows come back and in what
            // order; ToList copies them into a new list.
            var parameters = new DynamicParameters();
            return Query(parameters, "cnfg_RepositoryParameters_SelectAll").ToList();
        }

        /// <summary>
        /// Method: SelectById
        /// Description:
        /// </summary>
        /// <param name="repositoryParameterId"></param>
        /// <returns></returns>
        public RepositoryParameter SelectById(int repositoryParameterId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@repositoryParameterId", repositoryParameterId);

            // SingleOrDefault gives null when no row matches the id and throws if the procedure
            // returns more than one row.
            return Query(parameters, "cnfg_RepositoryParameters_SelectById").SingleOrDefault();
        }

        /// <summary>
        /// Method: SelectByKey
        /// Description:
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public RepositoryParameter SelectByKey(string key)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@key", key);

            // The same null-or-single rule as SelectById applies to the key lookup.
            return Query(parameters, "cnfg_RepositoryParameters_SelectByKey").SingleOrDefault();
        }

        public RepositoryParameter Insert(RepositoryParameter repositoryParameter, Guid correlationId)
        {
            // The result is whatever row the insert procedure returns, or null if it returns none.
            var parameters = CreateDefaultInsertUpdateParameters(repositoryParameter, correlationId);

            /// create
            return Query(parameters, "cnfg_RepositoryParameters_Insert").SingleOrDefault();
        }

        public RepositoryParameter Update(RepositoryParameter repositoryParameter, Guid correlationId)
        {
            // The id is added after the shared set, so the update procedure receives seven
            // parameters where insert receives six.
            var parameters = CreateDefaultInsertUpdateParameters(repositoryParameter, correlationId);

            /// add default parameters
            parameters.Add("@repositoryParameterId", repositoryParameter.RepositoryParameterId);

            /// update
            return Query(parameters, "cnfg_RepositoryParameters_Update").SingleOrDefault();
        }

        public void Delete(RepositoryParameter repositoryParameter)
        {
            var parameters = new DynamicParameters();

            /// add default parameters
            parameters.Add("@repositoryParameterId", repositoryParameter.RepositoryParameterId);
            // Only the id and the acting user are passed here, and no correlation id is sent,
            // unlike insert and update.
            parameters.Add("@domainUser", currentUser);

            /// delete
            Execute(parameters, "cnfg_RepositoryParameters_Delete");
        }

        /// <summary>
        /// Method: CreateDefaultInsertUpdateParameters
        /// Description:
        /// </summary>
        /// <param name="repositoryParameter"></param>
        /// <returns></returns>
        private DynamicParameters CreateDefaultInsertUpdateParameters(RepositoryParameter repositoryParameter, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            
            /// add default parameters
            parameters.Add("@key", repositoryParameter.Key);
            parameters.Add("@value", repositoryParameter.Value);
            parameters.Add("@dataType", repositoryParameter.DataType);
            parameters.Add("@description", repositoryParameter.Description);
            // currentUser is the user the constructor handed to the DataAccess base.
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            return parameters;
        }

        /// <summary>
        /// Method: Query
        /// Description:
        /// </summary>
        /// <param name="p"></param>
        /// <param name="procedureName"></param>
        /// <returns></returns>
        private IEnumerable<RepositoryParameter> Query(DynamicParameters p, string procedureName)
        {
            // Dapper's Query buffers rows by default, so the enumerable is fully read before the
            // using block disposes the connection; an unbuffered call would be enumerated only
            // after the connection had closed.
            using (SqlConnection cn = this.GetSqlConnection())
            {
                return cn.Query<RepositoryParameter>(
                    procedureName,
                    p
                    , commandType: CommandType.StoredProcedure
                    );
            }
        }
    }
}
