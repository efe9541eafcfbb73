using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access for monitored applications and their monitoring agent, all through stored
    /// procedures. Every write records the acting user and, when given, a correlation id.
    /// </summary>
    public class Applications : DataAccess
    {
        /// <summary>
        /// Creates an instance of the Model Application Data Access Layer
        /// </summary>
        /// <param name="connectionString">ADO.Net database string</param>
        /// <param name="currentUser">Current system user</param>
        public Applications(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        { }

        /// <summary>
        /// Select all the applications from the database
        /// </summary>
        /// <param name="includeDeleted">true = select deleted applications too</param>
        /// <returns>An List of all of the applications</returns>
        public IList<Application> SelectAll(bool includeDeleted)
        {
            // With this overload no paging parameters are sent, so the procedure's own defaults
            // decide how many rows come back.
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            return this.Query(p, "cnfg_Applications_SelectAll").ToList();
        }

        /// <summary>
        /// Select all the applications from the database
        /// </summary>
        /// <param name="includeDeleted">true = select deleted applications too</param>
        /// <param name="numberOfItems">The Max number of items to return</param>
        /// <param name="page">The page to return - useful for paging the results</param>
        /// <param name="filter">A string to filter the results by</param>
        /// <param name="monitorAgentIds">A comma delimited string of attached Channel Ids to filter by</param>
        /// <param name="orderBy">A Sql Sort string</param>
        /// <returns>A List of all of the applications</returns>
        public IList<Application> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string monitorAgentIds = "", string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // An empty filter is left out rather than sent as an empty string, so the procedure's
            // default applies instead of a match against "".
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            // A blank or whitespace-only id list is left out, not passed through, so it never
            // reaches the procedure as a filter.
            if (!string.IsNullOrWhiteSpace(monitorAgentIds))
            {
                p.Add("@monitorAgentIds", monitorAgentIds);
            }

            // The sort string is passed to the procedure as a value. How it is applied is decided
            // inside the procedure.
            if(!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return this.Query(p, "cnfg_Applications_SelectAll").ToList();
        }

        /// <summary>
        /// Counts all Applications
        /// </summary>
        /// <param name="includeDeleted">true = select deleted applications too</param>
        /// <param name="filter">filter the results by a given string</param>
        /// <param name="monitorAgentIds">A comma delimited string of attached Channel Ids to filter by</param>
        /// <returns>The number of applications</returns>
        public int CountAll(bool includeDeleted, string filter = "", string monitorAgentIds = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            // The filter rules here match SelectAll, so a count and its page agree on which rows
            // are included.
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (!string.IsNullOrWhiteSpace(monitorAgentIds))
            {
                p.Add("@monitorAgentIds", monitorAgentIds);
            }

            return Count(p, "cnfg_Applications_CountAll");
        }

        /// <summary>
        /// Select an application by its ID 
        /// </summary>
        /// <param name="applicationId">integer</param>
        /// <return>Application object</return>
        [Obsolete("Use SelectById", true)]
        public Application SelectByKey(int applicationId)
        {
            // This only forwards to SelectById. It is kept so callers get a compile error naming
            // its replacement.
            return SelectById(applicationId);
        }

        public Application SelectById(int applicationId)
        {
            var p = new DynamicParameters();
            p.Add("@applicationId", applicationId);
            // The procedure may return several joined rows for one application, so Query merges
            // them and FirstOrDefault returns null when nothing matched.
            return Query(p, "cnfg_Applications_SelectByKey").FirstOrDefault();
        }

        /// <summary>
        /// Select an application by its name
        /// </summary>
        public Application SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);
            return Query(p, "cnfg_Applications_SelectByName").FirstOrDefault();
        }

        /// <summary>
        /// Select all applications for a given Channel ID
        /// </summary>
        public IList<Application> SelectByMonitorAgentId(int sourceId, bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@monitorAgentId", sourceId);
            p.Add("@includeDeleted", includeDeleted);
            return Query(p, "cnfg_Applications_SelectByMonitorAgentId").ToList();
        }

        /// <summary>
        /// Select all applications for a given Message View ID
        /// </summary>
        public IList<Application> SelectAllByMessageViewId(int messageViewId)
        {
            var p = new DynamicParameters();
            p.Add("@messageViewid", messageViewId);
            return Query(p, "cnfg_Applications_SelectByMessageViewId").ToList();
        }

        /// <summary>
        /// Select all applications for a given Article ID
        /// </summary>
        public List<Application> SelectAllByArticleId(int articleId)
        {
            var p = new DynamicParameters();
            p.Add("@articleId", articleId);

            return Query(p, "cnfg_Applications_SelectByArticleId");
        }

        /// <summary>
        /// Select all applications for a given filter by Message View ID
        /// </summary>
        public IList<Application> SelectAllRelatedByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            var p = new DynamicParameters();
            p.Add("@messageViewid", messageViewId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            // Unlike SelectAll, the filter is always sent here, even when empty or null.
            p.Add("@filter", filter);

            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_Applications_SelectAllRelatedByMessageViewId").ToList();
        }

        /// <summary>
        /// sourceId is accepted but never sent to the procedure, so it has no effect on the count.
        /// </summary>
        public int CountAllRelatedByMessageViewId(int messageViewId, string filter = "", int? sourceId = null)
        {
            var p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@filter", filter);

            return Count(p, "cnfg_Applications_CountAllRelatedByMessageViewId");
        }

        /// <summary>
        /// Delete an application By Key
        /// </summary>
        public virtual void Delete(Application application, Guid? correlationId)
        {
            using (var connection = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@applicationId", application.ApplicationId);
                p.Add("@domainUser", this.currentUser);

                // The correlation id is only sent when present, so a null lets the procedure use
                // its own default.
                if (correlationId != null)
                {
                    p.Add("@correlationId", correlationId);
                }

                // The scope is created after the connection is opened. An already-open connection
                // may not enlist, so the scope cannot be relied on to roll back this delete.
                using (var ts = new TransactionScope(TransactionScopeOption.Required))
                {
                    connection.Execute("cnfg_Applications_Delete", p, null, null, CommandType.StoredProcedure);
                    ts.Complete();
                }
            }
        }

        /// <summary>
        /// Updates an Application
        /// </summary>
        /// <param name="application"></param>
        /// <returns>The new version of the Application object</returns>
        public Application Update(Application application, Guid? correlationId)
        {
            // MonitorAgent must be set, or reading its id throws before anything reaches the
            // database.
            var p = new DynamicParameters();
            p.Add("@applicationId", application.ApplicationId);
            p.Add("@name", application.Name);
            p.Add("@description", application.Description);
            p.Add("@website", application.WebSite);
            p.Add("@monitorAgentId", application.MonitorAgent.MonitorAgentId);
            p.Add("@isDeleted", application.IsDeleted);
            p.Add("@domainUser", this.currentUser);

            if (correlationId != null)
            {
                p.Add("@correlationId", correlationId);
            }

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // The object passed in is replaced by the row the procedure returns. That result
                // is null if the procedure returns no row.
                application = Query(p, "cnfg_Applications_Update").FirstOrDefault();
                ts.Complete();
            }

            return application;
        }

        /// <summary>
        /// Inserts an Application
        /// </summary>
        /// <param name="application"></param>
        /// <returns>The inserted Application</returns>
        public Application Insert(Application application, Guid? correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@name", application.Name);
            p.Add("@description", application.Description);
            p.Add("@website", application.WebSite);
            p.Add("@monitorAgentId", application.MonitorAgent.MonitorAgentId);
            p.Add("@domainUser", this.currentUser);

            if (correlationId != null)
            {
                p.Add("@correlationId", correlationId);
            }

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // The returned row carries the values assigned by the database, such as the new
                // ApplicationId. It is null when no row comes back.
                application = this.Query(p, "cnfg_Applications_Insert").FirstOrDefault();
                ts.Complete();
            }

            return application;
        }

        /// <summary>
        /// Maps joined application and agent rows into one Application per id. The merge only works
        /// if the procedure returns each application's rows next to each other; if rows for one id
        /// are split, that application is added twice.
        /// </summary>
        protected List<Application> Query(DynamicParameters p, string procedureName)
        {
            Application lastSetApp = null;
            List<Application> applications = new List<Application>();

            using (var connection = GetSqlConnection())
            {
                // Dapper calls this once per row. Whatever it returns is thrown away; the useful
                // result builds up in the applications list.
                Func<Application, MonitorAgent, Application> join = (a, s) =>
                {
                    if (lastSetApp == null || lastSetApp.ApplicationId != a.ApplicationId)
                    {
                        // Shouldn't be a duplicate application id
                        applications.Add(a);

                        // Set the last set application, to optimize the speed
                        lastSetApp = a;
                    }

                    // A row with no agent (columns from MonitorAgentId onwards all null) leaves
                    // the application's MonitorAgent as it was.
                    if (s != null)
                    {
                        lastSetApp.MonitorAgent = s;
                    }

                    return lastSetApp;
                };

                // splitOn means every column from MonitorAgentId onwards maps to MonitorAgent, so
                // the procedure's column order must keep that split point.
                connection.Query(procedureName, join, p, commandType: CommandType.StoredProcedure, splitOn: "MonitorAgentId");

                return applications;
            }
        }
    }
}
