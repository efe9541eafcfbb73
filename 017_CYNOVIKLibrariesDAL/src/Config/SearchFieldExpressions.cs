using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using System.Data;
using CYNOVIK.Libraries.DAL.TableTypes;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class SearchFieldExpressions : DataAccess
    {
        /// <summary>
        /// Constructor for creating a SearchFieldExpressions object which provides access to the
        /// cnfg_SearchFieldExpressions_... tables
        /// </summary>
        /// <param name="connectionString">The connection string used to connect to the database</param>
        /// <param name="currentUser">The Domain/Username to use when performing updates to the database</param>
        public SearchFieldExpressions(string connectionString, string currentUser) : base (connectionString, currentUser) { }

        /// <summary>
        /// Creates the SearchFieldExpression defined in the searchFieldExpression.
        /// </summary>
        /// <param name="searchFieldId">The SearchFieldId attached to the SearchFieldExpression</param>
        /// <param name="searchFieldExpression">The SearchFieldExpression to be created</param>
        /// <param name="correlationId">The GUID to be used with the Audit.NET error reporting</param>
        public SearchFieldExpression Insert(int searchFieldId, SearchFieldExpression searchFieldExpression, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@searchFieldId", searchFieldId);
            p.Add("@isGlobal", searchFieldExpression.IsGlobal);
            // Global expressions are always stored with warnings suppressed, whatever the caller
            // passed.
            if (searchFieldExpression.IsGlobal == true)
            {
                // If the Search Field Expression is going to be a global search field expression, we insert directly with <SuppressWarnings> set to true
                p.Add("@suppressWarnings", true);
            }
            else
            {
                // Else, we can insert with the actual <SuppressWarnings> value
                p.Add("@suppressWarnings", searchFieldExpression.SuppressWarnings);
            }
            // SearchFieldExpressionType must be set by the caller; a null type throws before the
            // database is called.
            p.Add("@searchFieldExpressionTypeId", searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId);
            p.Add("@expression", searchFieldExpression.Expression);
            p.Add("@description", searchFieldExpression.Description);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            // Single throws if the procedure returns no row or more than one, so a failed insert
            // surfaces here before any message type links are written.
            SearchFieldExpression returnery = Query(p, "cnfg_SearchFieldExpressions_Insert").Single();
            // Global expressions never keep message types; non-global ones keep what the caller
            // supplied.
            if (searchFieldExpression.IsGlobal == false)
            {
                // Set the message types based on what was added
                returnery.MessageTypes = searchFieldExpression.MessageTypes;
            }
            else
            {
                // Else we set the message types to the empty list, because a global search field expression cannot have message types attached
                returnery.MessageTypes = new List<MessageType>();
            }
            // Set the search field expression id
            searchFieldExpression.SearchFieldExpressionId = returnery.SearchFieldExpressionId;
            // The merge runs on returnery, so a global expression has its message type links
            // merged to none.
            InsertOrDeleteMessageTypesInSearchFieldExpression(returnery, correlationId);

            // Return the newly inserted search field expression
            return SelectById((int)returnery.SearchFieldExpressionId);
        }

        /// <summary>
        /// A private helper function that merges the MessageTypes of the <searchFieldExpression> into its stored references
        /// </summary>
        /// <param name="searchFieldExpression">The Search Field Expression whose MessageTypes will be merged</param>
        /// <param name="correlationId">The GUID to be used with the Audit.NET error reporting</param>
        private void InsertOrDeleteMessageTypesInSearchFieldExpression(SearchFieldExpression searchFieldExpression, Guid correlationId)
        {
            // Every message type must have a MessageTypeId, since the cast from a nullable id
            // throws on null.
            var messageTypes = IntArrayTableType.Create(searchFieldExpression.MessageTypes.Select(mt => (int)mt.MessageTypeId).ToList());

            DynamicParameters p = new DynamicParameters();
            p.Add("@searchFieldExpressionId", searchFieldExpression.SearchFieldExpressionId);
            p.Add("@messageTypes", messageTypes);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            using (SqlConnection db = GetSqlConnection())
            {
                // Execute the procedure which will insert & rebase all of the references between the <searchFieldExpression>
                // and the <messageTypes>
                db.Execute("cnfg_MessageTypesInSearchFieldExpression_Merge",
                    p,
                    null,
                    null,
                    commandType: System.Data.CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Updates the non-primary key columns of a SearchFieldExpression
        /// </summary>
        /// <param name="searchFieldId">The SearchFieldId attached to the SearchFieldExpression</param>
        /// <param name="searchFieldExpression">The SearchFieldExpression to be updated</param>
        /// <param name="correlationId">The GUID to be used with the Audit.NET error reporting</param>
        public SearchFieldExpression Update(int searchFieldId, SearchFieldExpression searchFieldExpression, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@searchFieldExpressionId", searchFieldExpression.SearchFieldExpressionId);
            p.Add("@searchFieldId", searchFieldId);
            p.Add("@isGlobal", searchFieldExpression.IsGlobal);
            // Same rule as Insert: a global expression is always saved with warnings suppressed.
            if (searchFieldExpression.IsGlobal == true)
            {
                p.Add("@suppressWarnings", true);
            }
            else
            {
                p.Add("@suppressWarnings", searchFieldExpression.SuppressWarnings);
            }
            p.Add("@searchFieldExpressionTypeId", searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId);
            p.Add("@expression", searchFieldExpression.Expression);
            p.Add("@description", searchFieldExpression.Description);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            SearchFieldExpression returnery = Query(p, "cnfg_SearchFieldExpressions_Update").Single();
            if (searchFieldExpression.IsGlobal == false)
            {
                returnery.MessageTypes = searchFieldExpression.MessageTypes;
            }
            else
            {
                returnery.MessageTypes = new List<MessageType>();
            }

            // As in Insert, the merge uses returnery, so a global expression has all its message
            // type links merged to none.
            InsertOrDeleteMessageTypesInSearchFieldExpression(returnery, correlationId);
            // Reads back by the caller's id; FirstOrDefault in SelectById returns null if the row
            // is gone.
            return SelectById((int)searchFieldExpression.SearchFieldExpressionId);
        }

        /// <summary>
        /// Deletes a SearchFieldExpression from the cnfg_SearchFieldExpressions_ tables
        /// </summary>
        /// <param name="searchFieldExpression">The SearchFieldExpression to be deleted</param>
        /// <param name="correlationId">The GUID to be used with the Audit.NET error reporting</param>
        public void Delete(SearchFieldExpression searchFieldExpression, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            // Value throws if the expression has no id, so an unsaved expression cannot reach the
            // delete procedure.
            p.Add("@searchFieldExpressionId", searchFieldExpression.SearchFieldExpressionId.Value);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_SearchFieldExpressions_Delete");
        }

        /// <summary>
        /// Provides access to one SearchFieldExpression model with the provided <searchFieldExpressionId>
        /// </summary>
        /// <param name="searchFieldExpressionId">The SearchFieldExpressionId of the SearchFieldExpression to query</param>
        public SearchFieldExpression SelectById(int searchFieldExpressionId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@searchFieldExpressionId", searchFieldExpressionId);
            // Returns null when no expression has this id.
            return Query(p, "cnfg_SearchFieldExpressions_SelectById").FirstOrDefault();
        }


        /// <summary>
        /// Provides access to all of the SearchFieldExpressions in the database attached to a specific <searchFieldId>
        /// </summary>
        /// <param name="searchFieldId">The SearchField to retrieve the SearchFieldExpressions for</param>
        public List<SearchFieldExpression> SelectForSearchField(int searchFieldId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@searchFieldId", searchFieldId);
            // Returns an empty list, not null, when the search field has no expressions.
            return Query(p, "cnfg_SearchFieldExpressions_SelectAllBySearchFieldId");
        }

        /// <summary>
        /// Provides access to all of the SearchFieldExpressions in the database attached to a specific <searchFieldExpressionTypeId>
        /// </summary>
        /// <param name="searchFieldExpressionTypeId">The ID of the Search Field Expression Type to query for</param>
        public List<SearchFieldExpression> SelectForSearchFieldExpressionType(int searchFieldExpressionTypeId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@searchFieldExpressionTypeId", searchFieldExpressionTypeId);
            return Query(p, "cnfg_SearchFieldExpressions_SelectAllBySearchFieldExpressionTypeId");
        }

        /// <summary>
        /// Maps flat stored procedure rows into expressions: each row carries one expression, its
        /// type, the type's assembly and at most one message type, so an expression with N message
        /// types arrives as N rows.
        /// </summary>
        protected virtual List<SearchFieldExpression> Query(DynamicParameters p, string procedureName)
        {
            SearchFieldExpression current = null;
            List<SearchFieldExpression> searchFieldExpressions = new List<SearchFieldExpression>();

            using (SqlConnection db = GetSqlConnection())
            {
                // The splitOn columns must appear in this order in every procedure passed here, or
                // Dapper hands the wrong columns to each object.
                db.Query<SearchFieldExpression, SearchFieldExpressionType, SearchFieldExpressionTypeAssembly, MessageType, SearchFieldExpression>(
                    procedureName,
                    (sfe, sfet, sfeta, mt) =>
                    {
                        // A new expression starts only when its id has not been seen yet; this
                        // keeps the result free of duplicates, but assumes rows for one expression
                        // come together, since later rows attach to whichever expression is
                        // current.
                        if (current == null || !searchFieldExpressions.Any(t => t.SearchFieldExpressionId == sfe.SearchFieldExpressionId))
                        {
                            sfe.MessageTypes = new List<MessageType>();
                            sfe.SearchFieldExpressionType = sfet;
                            // A row with no expression type leaves the assembly unattached instead
                            // of throwing.
                            if (sfe.SearchFieldExpressionType != null) sfe.SearchFieldExpressionType.Assembly = sfeta;
                            searchFieldExpressions.Add(sfe);
                            current = sfe;
                        }
                        // Null message types come from expressions with none attached; duplicate
                        // ids are skipped so joins that repeat a message type add it once.
                        if (current != null && mt != null && !current.MessageTypes.Any(sfemt => sfemt.MessageTypeId == mt.MessageTypeId))
                        {
                            current.MessageTypes.Add(mt);
                        }
                        return current;
                    },
                    param: p,
                    commandType: System.Data.CommandType.StoredProcedure,
                    splitOn: "SearchFieldExpressionTypeId,PluginGuid,MessageTypeId"
                    );
            }
            return searchFieldExpressions;
        }
    }
}
