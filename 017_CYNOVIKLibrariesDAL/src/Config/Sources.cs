/*
 * Reads and writes Source configuration records through stored procedures, using Dapper over a
 * SqlConnection obtained from the inherited GetSqlConnection. Most reads go through Query, which
 * runs a multi-mapped procedure and folds consecutive rows that share a SourceId into one Source
 * holding its resources, categories and applications. SelectAllByMessageViewId uses Query_Basic,
 * which maps flat rows only. Writes send the inherited currentUser as @domainUser and wrap their
 * procedure calls in a TransactionScope, so the work commits only when Complete is reached.
 */
namespace CYNOVIK.Libraries.DAL.Config
{
    using Dapper;
    using CYNOVIK.Libraries.DAL.Base;
    using CYNOVIK.Libraries.Model.Config;
    using System = global::System;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Transactions;

    public class Sources : DataAccess
    {

        #region Constructors

        public Sources(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {

        }
      
        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Returns a collection of sources.
        /// </summary>
        /// <param name="includeDeleted">Determines whether deleted rows should be included.</param>
        /// <returns>All rows from cnfg_Sources.</returns> 
        public List<Source> SelectAll(bool includeDeleted)
        {
            // Uses the same procedure as the paged overload, but only @includeDeleted is sent; no
            // paging, filter or basicModel parameters are added.
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_Sources_SelectAll").ToList();        
        }

        /// <summary>
        /// Returns a collection of sources.
        /// </summary>
        /// <param name="includeDeleted">Determines whether deleted rows should be included.</param>
        /// <returns>All rows from cnfg_Sources.</returns> 
        public List<Source> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string agentType = "", bool basicModel = false, string orderBy = null)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@basicModel", basicModel);
            // Null and empty strings are treated alike: the parameter is simply not added, so the
            // procedure receives no @filter at all.
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!string.IsNullOrEmpty(agentType))
            {
                p.Add("@agentType", agentType);
            }
            // orderBy uses IsNullOrWhiteSpace, so "  " is omitted here, whereas a whitespace-only
            // filter or agentType would still be sent.
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_Sources_SelectAll").ToList();
        }

        public int CountAll(bool includeDeleted, string filter = "", string agentType = "")
        {
            // Applies the same omission rules for filter and agentType as the paged SelectAll,
            // without paging parameters.
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!string.IsNullOrEmpty(agentType))
            {
                p.Add("@agentType", agentType);
            }

            return Count(p, "cnfg_Sources_CountAll");
        }

        /// <summary>
        /// With the error flag set to true, any call to this method fails to compile; the body only
        /// forwards to SelectById.
        /// </summary>
        [System.Obsolete("Use SelectById", true)]
        public virtual Source SelectByKey(int sourceId, bool basicModel = false)
        {
            return SelectById(sourceId, basicModel);
        }

        /// <summary>
        /// Returns a source record if found.
        /// </summary>
        /// <param name="sourceId">sourceId to search by.</param>
        /// <param name="basicModel">Determines whether to include subitems.</param>
        /// <returns>Single source record.</returns>
        public Source SelectById(int sourceId, bool basicModel = false)
        {            
            var p = new DynamicParameters();
            p.Add("@sourceId", sourceId);
            p.Add("@basicModel", basicModel);

            // FirstOrDefault yields null when the procedure returns no rows for the id.
            return Query(p, "cnfg_Sources_SelectByKey").FirstOrDefault();
        }

        public virtual Source SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);

            // Returns null when nothing matches, and only the first source Query builds if several
            // rows with different SourceIds come back.
            return Query(p, "cnfg_Sources_SelectByName").FirstOrDefault();
        }

        public virtual IList<Source> SelectByMessageViewId(int messageViewId)
        {
            var p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);

            return Query(p, "cnfg_Sources_SelectByMessageViewId").ToList();
        }

        public IList<Source> SelectAllByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            var paras = new DynamicParameters();
            paras.Add("@messageViewid", messageViewId);
            paras.Add("@numberOfItems", numberOfItems);
            paras.Add("@page", page);
            // Unlike SelectAll, the filter is always sent here, even when it is an empty string.
            paras.Add("@filter", filter);
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                paras.Add("@orderBy", orderBy);
            }

            // Query_Basic maps each row to a Source on its own, so the returned sources do not get
            // the Resources, Categories and Applications collections that Query builds.
            return Query_Basic(paras, "cnfg_Sources_SelectAllByMessageViewId").ToList();
        }

        public int CountAllByMessageViewId(int messageViewId, string filter = "", int? sourceId = null, int? categoryId = null, int? applicationId = null, string logText = "", int statusCode = -1)
        {
            var paras = new DynamicParameters();
            paras.Add("@messageViewId", messageViewId);
            // The filter is sent even when empty, matching SelectAllByMessageViewId.
            paras.Add("@filter", filter);

            return Count(paras, "cnfg_Sources_CountAllByMessageViewId");
        }

        /// <summary>
        /// Inserts a basic Source.
        /// </summary>
        /// <param name="source">Source to insert.</param>
        /// <returns>Inserted Source.</returns>
        public Source Insert(Source source, Guid? correlationId)
        {
            var p = new DynamicParameters();
            // No SourceId is sent; the result of Query replaces the local source reference, so the
            // caller receives the row the procedure returns, or null if it returns none.
            p.Add("@name", source.Name);
            p.Add("@description", source.Description);
            p.Add("@authenticationEnabled", source.AuthenticationEnabled);
            p.Add("@authenticationKey", source.AuthenticationKey);
            p.Add("@serviceURL", source.ServiceURL);
            p.Add("@pollingInterval", source.PollingInterval);
            p.Add("@timeout", source.Timeout);
            p.Add("@retryCount", source.RetryCount);
            p.Add("@retryInterval", source.RetryInterval);
            p.Add("@website", source.WebSite);
            p.Add("@domainUser", this.currentUser);
            // The correlation id is added only when supplied, so a null value leaves
            // @correlationId out of the call entirely.
            if (correlationId.HasValue)
            {
                p.Add("@correlationId", correlationId);
            }
            // Query opens its connection inside this scope; if an exception skips Complete,
            // disposing the scope rolls the insert back.
            using (TransactionScope scope = new TransactionScope())
            {
                source = Query(p, "cnfg_Sources_Insert").FirstOrDefault();

                scope.Complete();
            }

            return source;
        }        

        /// <summary>
        /// Updates a Source.
        /// </summary>
        /// <param name="source">Source to update.</param>
        /// <returns>Updated Source.</returns>
        public Source Update(Source source, Guid? correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@sourceId", source.SourceId);
            p.Add("@name", source.Name);
            p.Add("@description", source.Description);
            p.Add("@authenticationEnabled", source.AuthenticationEnabled);
            p.Add("@authenticationKey", source.AuthenticationKey);
            p.Add("@serviceURL", source.ServiceURL);
            p.Add("@pollingInterval", source.PollingInterval);
            p.Add("@timeout", source.Timeout);
            p.Add("@retryCount", source.RetryCount);
            p.Add("@retryInterval", source.RetryInterval);
            p.Add("@website", source.WebSite);
            // Sending IsDeleted lets a plain Update change the deleted flag as well as the
            // descriptive fields.
            p.Add("@isDeleted", source.IsDeleted);
            p.Add("@domainUser", this.currentUser);
            if (correlationId.HasValue)
            {
                p.Add("@correlationId", correlationId);
            }
            using (TransactionScope scope = new TransactionScope())
            {
                source = Query(p, "cnfg_Sources_Update").FirstOrDefault();

                scope.Complete();
            }

            return source;
        }
                
        /// <summary>
        /// Updates a subset of source fields based upon SyncModel.
        /// </summary>
        /// <param name="source">Updated Soruce fields.</param>
        public Source UpdateSync(Source source, Guid correlationId)
        {
            // Only the fields listed here are sent; name, description, authentication and polling
            // settings are not passed to this procedure.
            var p = new DynamicParameters();
            p.Add("@sourceId", source.SourceId);
            p.Add("@server", source.Server);
            p.Add("@environment", source.Environment);
            p.Add("@version", source.Version);
            p.Add("@agentType", source.AgentType);
            p.Add("@isSupportingMetrics", source.IsSupportingMetrics);
            p.Add("@isSupportingDynamicValues", source.IsSupportingDynamicValues);
            p.Add("@domainUser", this.currentUser);
            // The correlation id is non-nullable here, so @correlationId is always sent.
            p.Add("@correlationId", correlationId);
            using (TransactionScope scope = new TransactionScope())
            {
                source = Query(p, "cnfg_Sources_UpdateSync").FirstOrDefault();

                scope.Complete();
            }

            return source;
        }

        /// <summary>
        /// Updates a Source's ping alive state.
        /// </summary>
        /// <param name="sourceId">Source's Id.</param>
        /// <param name="aliveState">Source's alive state.</param>
        public void UpdatePing(int sourceId, bool aliveState, DateTime lastPing)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                var p = new DynamicParameters();
                p.Add("@sourceId", sourceId);
                p.Add("@isAlive", aliveState);
                // DateTime.MinValue is the marker for "no ping": default(DateTime) is sent as
                // DBNull so the procedure receives NULL instead of year 0001.
                if (lastPing.Equals(DateTime.MinValue))
                {
                    p.Add("@lastPing", DBNull.Value);
                }
                else
                {
                    p.Add("@lastPing", lastPing);
                }
                p.Add("@domainUser", currentUser);
                using (TransactionScope scope = new TransactionScope())
                {
                    // Execute returns the affected row count, which is discarded, so a sourceId
                    // that matches nothing raises no error here.
                    connection.Execute("cnfg_Sources_UpdatePing", p, null, null, CommandType.StoredProcedure);
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Updates a Source's log text.
        /// </summary>
        /// <param name="sourceId">Source's Id.</param>
        /// <param name="logText">Source's log text.</param>
        public void UpdateLogText(int sourceId, string logText)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                var p = new DynamicParameters();
                p.Add("@sourceId", sourceId);
                p.Add("@logText", logText);
                p.Add("@domainUser", currentUser);
                using (TransactionScope scope = new TransactionScope())
                {
                    connection.Execute("cnfg_Sources_UpdateLogText", p, null, null, CommandType.StoredProcedure);
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Deletes a source record, including child resources, categories and applications.
        /// </summary>
        /// <param name="sourceId">Id of the source to delete.</param>
        public virtual void Delete(int sourceId, Guid? correlationId)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                var p = new DynamicParameters();
                // The same parameter set, including @correlationId when supplied, is reused for
                // all four procedures below.
                p.Add("@sourceId", sourceId);
                p.Add("@domainUser", this.currentUser);
                if (correlationId.HasValue)
                {
                    p.Add("@correlationId", correlationId);
                }
                using (TransactionScope scope = new TransactionScope())
                {
                    // All four deletions run inside one scope; if any Execute throws, Complete is
                    // never called and none of the deletions commit.
                    connection.Execute("cnfg_Sources_Delete", p, null, null, CommandType.StoredProcedure);
                    connection.Execute("cnfg_Resources_DeleteBySourceId", p, null, null, CommandType.StoredProcedure);
                    connection.Execute("cnfg_Categories_DeleteBySourceId", p, null, null, CommandType.StoredProcedure);
                    connection.Execute("cnfg_Applications_DeleteBySourceId", p, null, null, CommandType.StoredProcedure);
                    scope.Complete();
                }
            }
        }

        #endregion Public methods

        #region Protected methods

        /// <summary>
        /// Executes the stored procedure against the database.
        /// </summary>
        /// <param name="p">Parameters to pass to the procedure.</param>
        /// <param name="procedureName">Procedure to run.</param>
        /// <returns>List of source records.</returns>
        protected IEnumerable<Source> Query(DynamicParameters p, string procedureName)
        {
            // These locals are captured by the mapping lambda and carry state from one row to the
            // next, which is why grouping depends on row order.
            Source current = null;
            Resource currentResource = null;
            Category currentCategory = null;
            Application currentApplication = null;

            var items = new List<Source>();

            using (SqlConnection connection = GetSqlConnection())
            {
                // splitOn cuts each row into four objects at the ResourceId, CategoryId and
                // ApplicationId columns; r, c or a arrives null when Dapper finds no value for
                // that part.
                connection.Query<Source, Resource, Category, Application, Source>(procedureName,
                    (s, r, c, a) =>
                    {
                        // A new Source starts whenever SourceId differs from the previous row's:
                        // rows with SourceIds 1,1,2 give two sources, but 1,2,1 give three entries
                        // with source 1 listed twice. Fresh collections replace whatever the
                        // mapped row carried, and the per-source pointers are reset.
                        if (current == null || current.SourceId != s.SourceId)
                        {
                            s.Resources = new System.Collections.ObjectModel.Collection<Resource>();
                            s.Categories = new System.Collections.ObjectModel.Collection<Category>();
                            s.Applications = new System.Collections.ObjectModel.Collection<Application>();
                            current = s;
                            items.Add(current);
                            currentResource = null;
                            currentCategory = null;
                            currentApplication = null;
                        }

                        // A resource repeats on every row that joins it to another category or
                        // application; checking ResourceId keeps one copy per source.
                        if (r != null && !current.Resources.Any(resource => resource.ResourceId == r.ResourceId))
                        {
                            // currentResource always points to the resource of the current row.
                            currentResource = r;
                            current.Resources.Add(currentResource);
                        }
                        else
                        {
                            // For an already-seen resource, currentResource points to the instance
                            // stored in the list, so the category and application links below
                            // update that object and not the duplicate row object.
                            currentResource = r == null ? null : current.Resources.First(resource => resource.ResourceId == r.ResourceId);
                        }

                        if (c != null && !current.Categories.Any(category => category.CategoryId == c.CategoryId))
                        {
                            // The category gets a new Source holding only id, name and
                            // description, not the current object itself, so it carries no
                            // reference back to the source's collections.
                            currentCategory = c;
                            currentCategory.Source = new Source();
                            currentCategory.Source.SourceId = current.SourceId;
                            currentCategory.Source.Name = current.Name;
                            currentCategory.Source.Description = current.Description;
                            // The first time a category appears, it is linked to the resource of
                            // this row.
                            if (currentResource != null)
                            {
                                currentResource.Category = currentCategory;
                            }
                            current.Categories.Add(currentCategory);
                        }
                        else if (c != null && currentResource != null && currentResource.Category == null)
                        {
                            currentResource.Category = c;
                        }

                        if (a != null && !current.Applications.Any(application => application.ApplicationId == a.ApplicationId))
                        {
                            // Same pattern as categories: a shallow Source copy and a link to the
                            // current resource on first appearance.
                            currentApplication = a;
                            currentApplication.Source = new Source();
                            currentApplication.Source.SourceId = current.SourceId;
                            currentApplication.Source.Name = current.Name;
                            currentApplication.Source.Description = current.Description;
                            // The first time an application appears, it is linked to the resource
                            // of this row.
                            if (currentResource != null)
                            {
                                currentResource.Application = currentApplication;
                            }
                            current.Applications.Add(currentApplication);
                        }
                        else if (a != null && currentResource != null && currentResource.Application == null)
                        {
                            currentResource.Application = a;
                        }

                        // Dapper's own returned list is discarded; items, filled when each source
                        // first appears, is the real result.
                        return current;
                    }, p, null, true, "ResourceId,CategoryId,ApplicationId", null, CommandType.StoredProcedure);
            }

            return items;
        }

        /// <summary>
        /// Maps flat rows straight to Source with no splitting or grouping, so duplicate rows stay
        /// duplicates and no child collections are built.
        /// </summary>
        protected IEnumerable<Source> Query_Basic(DynamicParameters p, string procedureName)
        {
            var sources = new List<Source>();

            using (SqlConnection connection = GetSqlConnection())
            {
                // ToList materialises the rows before the using block disposes the connection.
                sources = connection.Query<Source>(procedureName, p, null, true, null, CommandType.StoredProcedure).ToList();
            }

            return sources;
        }
        #endregion Protected methods
    }
}
