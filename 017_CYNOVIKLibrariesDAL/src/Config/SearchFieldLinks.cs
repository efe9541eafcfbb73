using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;
using System.Transactions;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Collection of SearchFieldLinks in the cnfg.SearchFieldLinks database table
    /// </summary>
    public class SearchFieldLinks : DataAccess
    {
        #region - Constructors -

        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="connectionString">Connection string to connect to database</param>
        /// <param name="currentUser">User associated with database table record actions</param>
        public SearchFieldLinks(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        #endregion

        #region - Selects -

        /// <summary>
        /// Get an SearchFieldLink from the database
        /// </summary>
        /// <param name="searchFieldLinkId">Id of the SearchFieldLink</param>
        /// <returns>An SearchFieldLink from the database</returns>
        public SearchFieldLink SelectById(int searchFieldLinkId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@searchFieldLinkId", searchFieldLinkId);

            // FirstOrDefault returns null when no row matches the id, so callers must handle a
            // missing link rather than expect an exception.
            return Query(parameters, "cnfg_SearchFieldLinks_SelectById").FirstOrDefault();
        }

        /// <summary>
        /// Get all SearchFieldLinks associated with the specified SearchField
        /// </summary>
        /// <param name="searchFieldId">the Id of the SearchField</param>
        /// <returns>a list of searchFieldLinks associated with the specified SearchField</returns>
        public List<SearchFieldLink> SelectAllBySearchFieldId(int searchFieldId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@SearchFieldId", searchFieldId);

            // Returns an empty list, never null, when the SearchField has no links.
            return Query(parameters, "cnfg_SearchFieldLinks_SelectAllBySearchFieldId");
        }
        #endregion
        #region - Crud -

        /// <summary>
        /// Add the SearchFieldLink to the database
        /// </summary>
        /// <param name="searchFieldLink">SearchFieldLink being added</param>
        /// <param name="correlationId">Correlation Id used to detail which Log items are related</param>
        /// <returns>SearchFieldLink with the newly populated key id</returns>
        public SearchFieldLink Insert(SearchFieldLink searchFieldLink, Guid correlationId)
        {
            SearchFieldLink newId;
            // Required joins an ambient transaction if one exists, so this insert commits or rolls
            // back with the caller's outer work; otherwise it starts its own.
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                // The insert logic lives in WithoutTransaction_Insert so other data classes can
                // call it inside their own transaction scope without nesting a second one.
                newId = WithoutTransaction_Insert(searchFieldLink, correlationId);
                transactionScope.Complete();
            }

            return newId;
        }
        /// <summary>
        /// Callers must already hold a transaction; this method opens none and relies on the
        /// ambient scope for atomicity with the audit log entry.
        /// </summary>
        internal SearchFieldLink WithoutTransaction_Insert(SearchFieldLink searchFieldLink, Guid correlationId)
        {
            DynamicParameters parameters = CreateDefaultParameters(searchFieldLink, correlationId);
            parameters.Add("@searchFieldId", searchFieldLink.SearchFieldId);

            // Single throws unless the procedure returns exactly one row, the inserted link with
            // its new key, so an insert that yields no row fails loudly.
            return Query(parameters, "cnfg_SearchFieldLinks_Insert").Single();
        }

        /// <summary>
        /// Delete a SearchFieldLink from the database
        /// </summary>
        /// <param name="searchFieldLink">SearchFieldLink being deleted</param>
        /// <param name="correlationId">Correlation Id used to detail which Log items are related</param>
        public void Delete(SearchFieldLink searchFieldLink, Guid correlationId)
        {
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                WithoutTransaction_Delete(searchFieldLink, correlationId);
                transactionScope.Complete();
            }
        }
        /// <summary>
        /// Only the id, user and correlation id are sent; the other fields of the passed link are
        /// ignored by the delete.
        /// </summary>
        internal void WithoutTransaction_Delete(SearchFieldLink searchFieldLink, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@searchFieldLinkId", searchFieldLink.SearchFieldLinkId);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            Execute(parameters, "cnfg_SearchFieldLinks_Delete");
        }

        /// <summary>
        /// Update a SearchFieldLink in the database
        /// </summary>
        /// <param name="searchFieldLink">SearchFieldLink being updated</param>
        /// <param name="correlationId">Correlation Id used to detail which Log items are related</param>
        /// <returns>SearchFieldLink as it was updated in the database</returns>
        public SearchFieldLink Update(SearchFieldLink searchFieldLink, Guid correlationId)
        {
            SearchFieldLink updatedResource;
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                updatedResource = WithoutTransaction_Update(searchFieldLink, correlationId);
                transactionScope.Complete();
            }

            return updatedResource;
        }
        internal SearchFieldLink WithoutTransaction_Update(SearchFieldLink searchFieldLink, Guid correlationId)
        {
            DynamicParameters parameters = CreateDefaultParameters(searchFieldLink, correlationId);
            // The id is added after the shared fields because the update procedure needs the key
            // that insert does not send.
            parameters.Add("@searchFieldLinkId", searchFieldLink.SearchFieldLinkId);

            // Single throws when the procedure returns no row, for example an id that no longer
            // exists, so an update of a missing link surfaces as an exception.
            return Query(parameters, "cnfg_SearchFieldLinks_Update").Single();
        }

        #endregion

        #region - Private Methods -
        private List<SearchFieldLink> Query(DynamicParameters p, string procedureName)
        {
            IEnumerable<SearchFieldLink> retVal;

            using (SqlConnection connection = GetSqlConnection())
            {
                // Dapper buffers results by default, so the rows are read before the connection is
                // disposed and the later ToList works on data already in memory.
                retVal = connection.Query<SearchFieldLink>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
            return retVal.ToList<SearchFieldLink>();
        }
        /// <summary>
        /// Shared by insert and update so both always send the same editable fields plus the acting
        /// user and correlation id for the audit trail.
        /// </summary>
        private DynamicParameters CreateDefaultParameters(SearchFieldLink searchFieldLink, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@name", searchFieldLink.Name);
            parameters.Add("@webSite", searchFieldLink.WebSite);
            parameters.Add("@description", searchFieldLink.Description);
            parameters.Add("@order", searchFieldLink.Order);
            parameters.Add("@isActive", searchFieldLink.IsActive);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);
            return parameters;
        }
        #endregion
    }
}
