/*
 * Reads and writes system parameter records through stored procedures. Each call builds a Dapper
 * parameter set and hands it, with a procedure name, to the private Query helper, which opens a
 * connection from the base class and maps the rows to SystemParameter. Insert and Update share one
 * parameter builder that stamps the current user and a correlation id. The obsolete overloads only
 * create a sequential GUID and forward to the overloads that take a correlation id. Delete sends
 * just the id and user through the base Execute.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.Model.Config;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class SystemParameters : DataAccess
    {
        #region .ctor
        public SystemParameters(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }
        #endregion

        #region Select
        public IList<SystemParameter> SelectAll()
        {
            DynamicParameters p = new DynamicParameters();
            // The empty parameter set is still passed because Query always takes one.
            return Query(p, "cnfg_SystemParameters_SelectAll").ToList();
        }

        public SystemParameter SelectById(int systemParameterId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemParameterId", systemParameterId);
            // SingleOrDefault gives null when no row matches and throws if the procedure returns
            // more than one row for the id.
            return Query(p, "cnfg_SystemParameters_SelectById").SingleOrDefault();
        } 

        public SystemParameter SelectByKey(string key)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@key", key);
            // Same contract as SelectById: null for an unknown key, an exception if the key
            // matches several rows.
            return Query(p, "cnfg_SystemParameters_SelectByKey").SingleOrDefault();
        }
        #endregion

        #region Insert, Update
        /// <summary>
        /// Inserts a systemParameter into the database with a generated correlationId.
        /// </summary>
        /// <param name="systemParameter">Systemparameter model to insert</param>
        /// <returns>Inserted systemparameter</returns>
        [System.Obsolete("Use Insert with correlationId")]
        public SystemParameter Insert(SystemParameter systemParameter)
        {
            // The caller gives no correlation id, so one is made here; the cast turns the helper's
            // result into a Guid.
            var correlationId = (System.Guid)SequentialGuid.NewSequentialGuid();
            return Insert(systemParameter, correlationId);
        }

        public SystemParameter Insert(SystemParameter systemParameter, System.Guid correlationId)
        {
            DynamicParameters p = CreateDefaultInsertUpdateParameters(systemParameter, correlationId);
            // The insert procedure is read as a query, so the row it returns becomes the result,
            // or null if it returns none.
            return Query(p, "cnfg_SystemParameters_Insert").SingleOrDefault();
        }

        /// <summary>
        /// Updates a systemParameter in the database with a generated correlationId.
        /// </summary>
        /// <param name="systemParameter">Systemparameter model to update</param>
        /// <returns>Updated systemparameter</returns>
        [System.Obsolete("Use Update with correlationId")]
        public SystemParameter Update(SystemParameter systemParameter)
        {
            var correlationId = (System.Guid)SequentialGuid.NewSequentialGuid();
            return Update(systemParameter, correlationId);
        }

        public SystemParameter Update(SystemParameter systemParameter, System.Guid correlationId)
        {
            DynamicParameters p = CreateDefaultInsertUpdateParameters(systemParameter, correlationId);
            // The id is added after the shared fields because only the update procedure takes it,
            // and it names the row to change.
            p.Add("@systemParameterId", systemParameter.SystemParameterId);
            return Query(p, "cnfg_SystemParameters_Update").SingleOrDefault();
        }
        #endregion

        #region DeleteRestore
        public void Delete(SystemParameter systemParameter)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemParameterId", systemParameter.SystemParameterId);
            p.Add("@domainUser", base.currentUser);
            // Unlike Insert and Update, no correlation id is sent with a delete.
            Execute(p, "cnfg_SystemParameters_Delete");
        }
        #endregion
        
        #region Private
        private DynamicParameters CreateDefaultInsertUpdateParameters(SystemParameter systemParameter, System.Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@key", systemParameter.Key);
            p.Add("@value", systemParameter.Value);
            p.Add("@dataType", systemParameter.DataType);
            p.Add("@description", systemParameter.Description);
            p.Add("@domainUser", base.currentUser);
            p.Add("@correlationId", correlationId);
            return p;
        }

        private IEnumerable<SystemParameter> Query(DynamicParameters p, string procedureName)
        {
            IEnumerable<SystemParameter> systemParameter;
            using (SqlConnection c = base.GetSqlConnection())
            {
                // Dapper's Query buffers rows by default, so the sequence is fully read before the
                // using block disposes the connection and can still be enumerated afterwards.
                systemParameter = c.Query<SystemParameter>(procedureName, p, commandType: System.Data.CommandType.StoredProcedure);
            }
            return systemParameter;
        }
        #endregion
    }
}
