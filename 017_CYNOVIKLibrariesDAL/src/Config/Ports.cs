/*
 * Wraps the Port stored procedures in typed methods, with Dapper mapping each result row to a
 * Port. Read methods build a DynamicParameters set and pass it to the inherited Count or to the
 * private Query helper, which opens a new connection on each call. Insert and Update run their
 * procedure inside a TransactionScope and return the row the procedure sends back. The currentUser
 * given to the constructor is sent as @domainUser on every write.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Ports : DataAccess
    {
        public Ports(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        #region Count

        public int CountAll(bool includeDeleted, bool includeProcessed, string filter = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@includeProcessed", includeProcessed);
            // @filter is added only when it is non-empty, so for null or "" the procedure uses its
            // own default for that parameter.
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_Ports_CountAll");
        }

        #endregion Count

        #region Select / Query

        public IEnumerable<Port> SelectAll(bool includeDeleted, int numberOfItems, int page, bool includeProcessed, string filter = "", string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@includeProcessed", includeProcessed);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            // A whitespace-only filter is still sent, but orderBy is dropped unless it holds some
            // non-whitespace text.
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_Ports_SelectAll");
        }

        /// <summary>
        /// With error set to true, any call to this method fails to compile; it only forwards to
        /// SelectById.
        /// </summary>
        [System.Obsolete("Use SelectById", true)]
        public Port SelectByKey(int portId)
        {
            return SelectById(portId);
        }

        public Port SelectById(int portId)
        {
            var p = new DynamicParameters();
            p.Add("@portId", portId);

            // FirstOrDefault yields null when no port has this id.
            return Query(p, "cnfg_Ports_SelectByKey").FirstOrDefault();
        }

        #endregion Select / Query

        #region Insert / Update / Delete

        public virtual Port Insert(Port port)
        {
            var p = new DynamicParameters();
            p.Add("@name", port.Name);
            p.Add("@description", port.Description);
            // Data is typed explicitly as DbType.Binary rather than left for Dapper to infer.
            p.Add("@data", port.Data, DbType.Binary);
            p.Add("@version", port.Version);
            p.Add("@sourceCustomer", port.SourceCustomer);
            p.Add("@sourceEnvironment", port.SourceEnvironment);
            p.Add("@domainUser", currentUser);

            Port result;
            // Required joins an ambient transaction if one exists and otherwise starts a new one.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required))
            {
                using (var cn = GetSqlConnection())
                {
                    result = cn.Query<Port>("cnfg_Ports_Insert", p, commandType: CommandType.StoredProcedure).FirstOrDefault();
                }

                // This is reached only if the query did not throw; disposing the scope without
                // Complete rolls the work back.
                ts.Complete();
            }

            return result;
        }

        public virtual Port Update(Port port)
        {
            var p = new DynamicParameters();
            // PortId must have a value, because .Value throws InvalidOperationException when it is
            // null, before any database call. Only the deleted and processed flags are passed to
            // the procedure.
            p.Add("@portId", port.PortId.Value);
            p.Add("@isDeleted", port.IsDeleted);
            p.Add("@isProcessed", port.IsProcessed);
            p.Add("@domainUser", currentUser);

            Port result;
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required))
            {
                using (var cn = GetSqlConnection())
                {
                    result = cn.Query<Port>("cnfg_Ports_Update", p, commandType: CommandType.StoredProcedure).FirstOrDefault();
                }

                ts.Complete();
            }

            return result;
        }

        #endregion Insert / Update / Delete


        #region Private helper functions

        private IEnumerable<Port> Query(DynamicParameters p, string procedureName)
        {
            using (var cn = GetSqlConnection())
            {
                // Dapper buffers rows by default, so the results are read into memory before the
                // using block disposes the connection.
                return cn.Query<Port>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
        }

        #endregion Private helper functions
    }
}
