/*
 * Reads and writes search field expression type records through SQL Server stored procedures with
 * Dapper; each method builds a DynamicParameters set and calls a procedure by name. Row-returning
 * calls go through the protected Query, which maps each row into a SearchFieldExpressionType plus
 * its SearchFieldExpressionTypeAssembly, split at the PluginGUID column. Insert, Update and Delete
 * run inside a TransactionScope, pass the current user as @domainUser, and Insert and Update
 * return the row the procedure sends back. Connections and the Count helper come from the
 * DataAccess base class.
 */
#region using

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;

#endregion

namespace CYNOVIK.Libraries.DAL.Config
{
    public class SearchFieldExpressionTypes : DataAccess
    {
        #region Constructors

        public SearchFieldExpressionTypes(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }

        #endregion

        #region Methods

        public IList<SearchFieldExpressionType> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if(!String.IsNullOrEmpty(filter))
                p.Add("@s", filter);

            return Query(p, "cnfg_SearchFieldExpressionTypes_SelectAll").ToList();
        }

        public IList<SearchFieldExpressionType> SelectAll(bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_SearchFieldExpressionTypes_SelectAll").ToList();
        }

        public int CountAll(bool includeDeleted, string filter = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
                p.Add("@s", filter);

            return Count(p, "cnfg_SearchFieldExpressionTypes_CountAll");
        }

        /// <summary>
        /// Only SearchFieldExpressionTypeId is read from the argument. Execute returns no rows, and
        /// Complete runs only after it returns, so an exception leaves the scope uncompleted and it
        /// rolls back when disposed.
        /// </summary>
        public virtual void Delete(SearchFieldExpressionType searchFieldExpressionType)
        {
            using (var sqlConnection = GetSqlConnection())
            {
                var p = new DynamicParameters();
                p.Add("@searchFieldExpressionTypeId", searchFieldExpressionType.SearchFieldExpressionTypeId);
                p.Add("@domainUser", currentUser);

                using (var transactionScope = new TransactionScope(TransactionScopeOption.Required))
                {
                    sqlConnection.Execute("cnfg_SearchFieldExpressionTypes_Delete", p, commandType: CommandType.StoredProcedure);
                    transactionScope.Complete();
                }
            }
        }

        public SearchFieldExpressionType Insert(SearchFieldExpressionType searchFieldExpressionType, Guid? correlationId)
        {
            var p = new DynamicParameters();

            p.Add("@name", searchFieldExpressionType.Name);
            p.Add("@description", searchFieldExpressionType.Description);
            p.Add("@webSite", searchFieldExpressionType.WebSite);
            p.Add("@settingsSchema", searchFieldExpressionType.SettingsSchema);
            // Assembly must be set on the argument, or reading Version throws
            // NullReferenceException before any database call.
            p.Add("@version", searchFieldExpressionType.Assembly.Version);
            p.Add("@pluginGUID", searchFieldExpressionType.Assembly.PluginGUID);
            p.Add("@domainUser", currentUser);

            // @correlationId is sent only when a value is given; a null leaves the parameter out.
            if (correlationId != null)
                p.Add("@correlationId", correlationId.Value);

            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                // The argument variable is replaced by the row the procedure returns, which is
                // null if no row comes back.
                searchFieldExpressionType = Query(p, "cnfg_SearchFieldExpressionTypes_Insert").FirstOrDefault();
                transactionScope.Complete();
            }

            return searchFieldExpressionType;
        }

        public SearchFieldExpressionType Update(SearchFieldExpressionType searchFieldExpressionType, Guid? correlationId)
        {
            var p = new DynamicParameters();

            // Unlike Insert, this sends the id, IsActive and IsDeleted, and takes only Version
            // from Assembly, with no plugin GUID.
            p.Add("@searchFieldExpressionTypeId", searchFieldExpressionType.SearchFieldExpressionTypeId);
            p.Add("@name", searchFieldExpressionType.Name);
            p.Add("@description", searchFieldExpressionType.Description);
            p.Add("@webSite", searchFieldExpressionType.WebSite);
            p.Add("@settingsSchema", searchFieldExpressionType.SettingsSchema);
            p.Add("@isActive", searchFieldExpressionType.IsActive);
            p.Add("@isDeleted", searchFieldExpressionType.IsDeleted);
            p.Add("@version", searchFieldExpressionType.Assembly.Version);
            p.Add("@domainUser", currentUser);

            if (correlationId != null)
                p.Add("@correlationId", correlationId.Value);

            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                searchFieldExpressionType = Query(p, "cnfg_searchFieldExpressionTypes_Update").FirstOrDefault();
                transactionScope.Complete();
            }

            return searchFieldExpressionType;
        }

        /// <summary>
        /// With error set to true, any call to this method fails to compile; the body just forwards
        /// to SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public SearchFieldExpressionType SelectByKey(int searchFieldExpressionTypeId)
        {
            return SelectById(searchFieldExpressionTypeId);
        }

        /// <summary>
        /// Returns null when the procedure finds no row for the id.
        /// </summary>
        public SearchFieldExpressionType SelectById(int searchFieldExpressionTypeId)
        {
            var p = new DynamicParameters();
            p.Add("@searchFieldExpressionTypeId", searchFieldExpressionTypeId);

            return Query(p, "cnfg_SearchFieldExpressionTypes_SelectByKey").FirstOrDefault();
        }
        /// <summary>
        /// Returns the first matching row, or null if none matches.
        /// </summary>
        public SearchFieldExpressionType SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);

            return Query(p, "cnfg_SearchFieldExpressionTypes_SelectByName").FirstOrDefault();
        }

        protected virtual IEnumerable<SearchFieldExpressionType> Query(DynamicParameters p, string procedureName)
        {
            using (var sqlConnection = GetSqlConnection())
            {
                // Columns before PluginGUID fill the type and columns from PluginGUID onward fill
                // the assembly; the lambda attaches the assembly and returns the type. Dapper
                // buffers results by default, so rows are read before the connection is disposed.
                return sqlConnection.Query<SearchFieldExpressionType, SearchFieldExpressionTypeAssembly, SearchFieldExpressionType>(procedureName,
                    (sfet, at) => { sfet.Assembly = at; return sfet; },
                    p, splitOn: "PluginGUID", commandType: CommandType.StoredProcedure);
            }
        }
        #endregion
    }
}
