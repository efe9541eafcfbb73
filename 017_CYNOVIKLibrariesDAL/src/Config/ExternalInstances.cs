/*
 * Reads, pages, counts, inserts, updates and deletes external instance records through stored
 * procedures, and a private Dapper helper maps every row to ExternalInstance. Insert and Update
 * each run the write and then a re-read by id inside one TransactionScope, so the caller gets back
 * the row as the database now holds it. Writes send the currentUser inherited from DataAccess as
 * @domainUser.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class ExternalInstances : DataAccess
    {
        public ExternalInstances(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }

        public IList<ExternalInstance> SelectAll(bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            return Query(p, "cnfg_ExternalInstances_SelectAll").ToList();
        }

        public IList<ExternalInstance> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!string.IsNullOrEmpty(filter)) p.Add("@s", filter);
            // The filter is skipped only when null or empty, but orderBy is also skipped when it
            // is whitespace: a filter of " " is still sent as @s, while an orderBy of " " is not.
            if (!string.IsNullOrWhiteSpace(orderBy)) p.Add("@orderBy", orderBy);
            return Query(p, "cnfg_ExternalInstances_SelectAll").ToList();
        }

        public int CountAll(bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!string.IsNullOrEmpty(filter)) p.Add("@s", filter);
            // The count goes through the Count helper on DataAccess instead of the local Query,
            // and it applies the same @includeDeleted and @s rules as the paged select.
            return Count(p, "cnfg_ExternalInstances_CountAll");
        }

        public ExternalInstance Update(ExternalInstance externalInstance)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@externalInstanceId", externalInstance.ExternalInstanceId);
            p.Add("@name", externalInstance.Name);
            p.Add("@description", externalInstance.Description);
            p.Add("@uri", externalInstance.URI);
            p.Add("@isDeleted", externalInstance.IsDeleted);
            p.Add("@domainUser", currentUser);

            // The write and the following SelectById run in the ambient transaction. Complete
            // marks it to commit, and an exception thrown before Complete leaves disposal to roll
            // it back.
            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                var eii = Query(p, "cnfg_ExternalInstances_Update").FirstOrDefault();
                // When the procedure returns no row, the caller's object comes back unchanged;
                // otherwise it is replaced by a fresh read, which is null if that id is not found.
                if (eii != null)
                {
                    externalInstance.ExternalInstanceId = eii.ExternalInstanceId;
                    externalInstance = SelectById(externalInstance.ExternalInstanceId.Value);
                }
                transactionScope.Complete();
            }
            return externalInstance;
        }

        public ExternalInstance Insert(ExternalInstance externalInstance)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", externalInstance.Name);
            p.Add("@description", externalInstance.Description);
            p.Add("@uri", externalInstance.URI);
            p.Add("@domainUser", currentUser);

            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                var eii = Query(p, "cnfg_ExternalInstances_Insert").FirstOrDefault();
                if (eii != null)
                {
                    externalInstance.ExternalInstanceId = eii.ExternalInstanceId;
                    // The returned row's ExternalInstanceId must have a value, or Value throws
                    // InvalidOperationException inside the scope.
                    externalInstance = SelectById(eii.ExternalInstanceId.Value);
                }
                transactionScope.Complete();
            }
            return externalInstance;
        }

        [Obsolete("Use SelectById", true)]
        public ExternalInstance SelectByKey(int? externalInstanceId)
        {
            // A null externalInstanceId throws InvalidOperationException here, before any query
            // runs.
            return SelectById(externalInstanceId.Value);
        }
        public ExternalInstance SelectById(int externalInstanceId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@externalInstanceId", externalInstanceId);
            // SingleOrDefault throws if the procedure returns more than one row for the id, and
            // gives null for none.
            return Query(p, "cnfg_ExternalInstances_SelectByKey").SingleOrDefault();
        }

        public ExternalInstance SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", name);
            return Query(p, "cnfg_ExternalInstances_SelectByName").SingleOrDefault();
        }

        public void Delete(ExternalInstance externalInstance)
        {
            DynamicParameters p = new DynamicParameters();
            // ExternalInstanceId must be set; Value throws on null before the transaction scope is
            // created.
            p.Add("@externalInstanceId", externalInstance.ExternalInstanceId.Value);
            p.Add("@domainUser", currentUser);
            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                Execute(p, "cnfg_ExternalInstances_Delete");
                transactionScope.Complete();
            }
        }

        private IEnumerable<ExternalInstance> Query(DynamicParameters p, string procedureName)
        {
            // Dapper buffers the results by default, so the rows are read into memory before the
            // using block disposes the connection, and the caller can still enumerate them
            // afterwards.
            using (SqlConnection conn = GetSqlConnection())
                return conn.Query<ExternalInstance>(procedureName, p, commandType: CommandType.StoredProcedure);
        }

    }
}
