/*
 * Reads and writes category rows through stored procedures using Dapper, on connections obtained
 * from the base DataAccess class. Every read, and also Insert and Update, builds a
 * DynamicParameters set and passes it to the protected Query helper. Query maps each result row
 * into a Category plus its MonitorAgent and merges adjacent rows that share a CategoryId. Insert,
 * Update and Delete run inside a TransactionScope and stamp the call with currentUser. Delete
 * executes without reading rows back.
 */
using System;
using System.Data;
using System.Linq;
using System.Transactions;
using System.Collections.Generic;
using Dapper;
using System.Data.SqlClient;

using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Categories : Base.DataAccess
    {
        public Categories(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }


        public IList<Category> SelectAll(bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            IList<Category> categories = Query(p, "cnfg_Categories_SelectAll").ToList();
            return categories;
        }

        /// <summary>
        /// Paged variant of the same procedure. Blank optional parameters are left out of the call
        /// entirely. filter is dropped only when null or empty, while monitorAgentIds and orderBy
        /// are also dropped when whitespace-only, so a filter of " " is still sent.
        /// </summary>
        public IList<Category> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string monitorAgentIds = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (!String.IsNullOrWhiteSpace(monitorAgentIds))
            {
                p.Add("@monitorAgentIds", monitorAgentIds);
            }

            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            IList<Category> categories = Query(p, "cnfg_Categories_SelectAll").ToList();
            return categories;
        }

        /// <summary>
        /// Uses the same inclusion rules for filter and monitorAgentIds as the paged SelectAll, so
        /// a count and a page built from the same arguments send the same filter parameters.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "", string monitorAgentIds = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (!String.IsNullOrWhiteSpace(monitorAgentIds))
            {
                p.Add("@monitorAgentIds", monitorAgentIds);
            }

            return Count(p, "cnfg_Categories_CountAll");
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any compiled call to it fails; it only
        /// forwards to SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public Category SelectByKey(int categoryId)
        {
            return SelectById(categoryId);
        }
        
        /// <summary>
        /// Calls the procedure cnfg_Categories_SelectByKey and returns null when it yields no row.
        /// </summary>
        public Category SelectById(int categoryId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@categoryId", categoryId);

            Category category = Query(p, "cnfg_Categories_SelectByKey").FirstOrDefault();
            return category;
        }

        public Category SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", name);

            Category category = Query(p, "cnfg_Categories_SelectByName").FirstOrDefault();
            return category;
        }



        public IList<Category> SelectByMonitorAgentId(int monitorAgentId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@includeDeleted", includeDeleted);

            IList<Category> categories = Query(p, "cnfg_Categories_SelectByMonitorAgentId").ToList();
            return categories;
        }

        public IList<Category> SelectAllByMessageViewId(int messageViewId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewid", messageViewId);

            IList<Category> categories = Query(p, "cnfg_Categories_SelectByMessageViewId").ToList();
            return categories;
        }

        /// <summary>
        /// Unlike SelectAll, filter is always sent, even when empty; only orderBy is dropped when
        /// blank.
        /// </summary>
        public IList<Category> SelectAllRelatedByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewid", messageViewId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@filter", filter);

            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            IList<Category> categories = Query(p, "cnfg_Categories_SelectAllRelatedByMessageViewId").ToList();
            return categories;
        }

        public List<Category> SelectAllByArticleId(int articleId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@articleId", articleId);

            List<Category> categories = Query(p, "cnfg_Categories_SelectByArticleId");
            return categories;
        }

        /// <summary>
        /// Sends filter even when empty, matching SelectAllRelatedByMessageViewId.
        /// </summary>
        public int CountAllRelatedByMessageViewId(int messageViewId, string filter = "", int? sourceId = null)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@filter", filter);

            return Count(p, "cnfg_Categories_CountAllRelatedByMessageViewId");
        }

        /// <summary>
        /// Only CategoryId is read from category, so a null category throws before any database
        /// call. If Execute throws, Complete is never reached and the scope ends without
        /// committing.
        /// </summary>
        public virtual void Delete(Category category, Guid? correlationId)
        {
            using (SqlConnection sql = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@categoryId", category.CategoryId);
                p.Add("@domainUser", currentUser);

                // correlationId is passed only when supplied; a null value leaves the parameter
                // out of the call.
                if (correlationId != null)
                {
                    p.Add("@correlationId", correlationId);
                }

                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    sql.Execute("cnfg_Categories_Delete", p, commandType: CommandType.StoredProcedure);
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// category.MonitorAgent must be set, since a null MonitorAgent throws before the procedure
        /// runs. The returned object is the row the procedure sends back, mapped by Query, not the
        /// argument, and it is null when no row comes back.
        /// </summary>
        public Category Update(Category category, Guid? correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@categoryId", category.CategoryId);
            p.Add("@name", category.Name);
            p.Add("@description", category.Description);
            p.Add("@website", category.WebSite);
            p.Add("@monitorAgentId", category.MonitorAgent.MonitorAgentId);
            p.Add("@domainUser", currentUser);
            p.Add("@isDeleted", category.IsDeleted);

            if (correlationId != null)
            {
                p.Add("@correlationId", correlationId);
            }

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                category = Query(p, "cnfg_Categories_Update").FirstOrDefault();
                scope.Complete();
            }

            return category;
        }

        /// <summary>
        /// Sends no CategoryId or IsDeleted. Any values set by the procedure are seen only on the
        /// returned Category, which is null if the procedure returns no row.
        /// </summary>
        public Category Insert(Category category, Guid? correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", category.Name);
            p.Add("@description", category.Description);
            p.Add("@website", category.WebSite);
            p.Add("@monitorAgentId", category.MonitorAgent.MonitorAgentId);
            p.Add("@domainUser", currentUser);

            if (correlationId != null)
            {
                p.Add("@correlationId", correlationId);
            }

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                category = Query(p, "cnfg_Categories_Insert").FirstOrDefault();
                scope.Complete();
            }

            return category;
        }

        

        /// <summary>
        /// Dapper multi-mapping splits each row at the MonitorAgentId column: the columns before it
        /// become a Category and the rest a MonitorAgent. Rows are merged only when consecutive, so
        /// the procedure must return a category's rows together; otherwise the same category
        /// appears twice in the list.
        /// </summary>
        protected List<Category> Query(DynamicParameters p, string procedureName)
        {
            
            Category current = null;
            var categories = new List<Category>();
            using (SqlConnection sql = GetSqlConnection())
            {
                sql.Query<Category, MonitorAgent, Category>(procedureName,
                    (c, s) =>
                        {
                            // Example: rows (CategoryId 1, agent A), (1, B), (2, C) yield two
                            // categories. The second row's Category object is discarded, and
                            // category 1 ends with agent B because each later agent overwrites the
                            // earlier one.
                            if (current == null || current.CategoryId != c.CategoryId)
                            {
                                categories.Add(c);
                                current = c;
                            }                           
                    // current is never null here, because the branch above sets it on the first
                    // row. A null agent leaves the MonitorAgent already on current unchanged.
                    if (s != null)
                    {
                        current.MonitorAgent = s;
                    }
                            return current;
                    }
                    , p,
                    splitOn: "MonitorAgentId",

                    commandType: CommandType.StoredProcedure);
               
            }
            // The list is filled by the mapping callback; Dapper's own return value is ignored.
            return categories;
        }
    }
}
