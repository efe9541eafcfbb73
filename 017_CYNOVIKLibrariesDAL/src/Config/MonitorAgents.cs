/*
 * Reads and writes monitor agents through stored procedures called with Dapper, using the
 * connection and current user supplied by the DataAccess base. Most reads go through Query, which
 * folds joined rows into agents carrying their resources, categories and applications; paged view
 * listings use Query_Basic, which maps flat agent rows only. Insert and Update share one parameter
 * builder, while ping, log text, sync and delete run inside a TransactionScope. The two internal
 * WithoutTransaction methods compare an old and a new agent list by id to remove and add agent
 * links for a monitor view, and create no TransactionScope of their own.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class MonitorAgents : DataAccess
    {
        #region Constructors

        /// <summary>
        /// Both values go straight to the base class; currentUser is later read by every write
        /// method.
        /// </summary>
        public MonitorAgents(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// SELECT ALL Monitor Agents.
        /// </summary>
        public List<MonitorAgent> SelectAll(bool includeDeleted)
        {
            // The unpaged listing sends only the deleted flag and returns full agent graphs built
            // by Query.
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_MonitorAgents_SelectAll");
        }

        /// <summary>
        /// Filter and agentType are sent only when non-empty, and orderBy only when not blank, so
        /// the procedure's own defaults apply otherwise; a filter of spaces is still sent, while an
        /// orderBy of spaces is not.
        /// </summary>
        public List<MonitorAgent> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string agentType = "", bool basicModel = false, string orderBy = null)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@basicModel", basicModel);

            if (!String.IsNullOrEmpty(filter))
                p.Add("@filter", filter);
            if (!String.IsNullOrEmpty(agentType))
                p.Add("@agentType", agentType);
            if (!String.IsNullOrWhiteSpace(orderBy))
                p.Add("@orderBy", orderBy);

            return Query(p, "cnfg_MonitorAgents_SelectAll").ToList();
        }

        /// <summary>
        /// Uses the same optional-parameter rules as the paged SelectAll, so passing the same
        /// filter and agentType gives the total that matches those pages.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "", string agentType = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
                p.Add("@filter", filter);
            
            if (!String.IsNullOrEmpty(agentType))
                p.Add("@agentType", agentType);

            return Count(p, "cnfg_MonitorAgents_CountAll");
        }

        /// <summary>
        /// SELECT BY Monitor Agent Id
        /// </summary>
        public MonitorAgent SelectById(int monitorAgentId, bool basicModel = false)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@basicModel", basicModel);

            // Returns null when the procedure yields no row; with basicModel the procedure decides
            // how much of the graph comes back.
            return Query(p, "cnfg_MonitorAgents_SelectById").FirstOrDefault();
        }

        /// <summary>
        /// SELECT Monitor Agent By Name.
        /// </summary>
        public virtual MonitorAgent SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", name);

            // Returns null when no agent has that name.
            return Query(p, "cnfg_MonitorAgents_SelectByName").FirstOrDefault();
        }


        /// <summary>
        /// SELECT By Monitor View Id
        /// </summary>
        public List<MonitorAgent> SelectByMonitorViewId(int monitorViewId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@monitorViewId", monitorViewId);

            return Query(p, "cnfg_MonitorAgents_SelectByMonitorViewId").ToList();
        }

        public List<MonitorAgent> SelectAllByMonitorViewId(int monitorViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorViewId", monitorViewId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@filter", filter);
            if (!String.IsNullOrWhiteSpace(orderBy))
                p.Add("@orderBy", orderBy);

            return Query_Basic(p, "cnfg_MonitorAgents_SelectAllByMonitorViewId");
        }

        /// <summary>
        /// The includeDeleted argument is not passed to the procedure; only the view id is sent, so
        /// the procedure's defaults decide paging, filter and deleted rows.
        /// </summary>
        internal List<MonitorAgent> SelectAllByMonitorViewId(int monitorViewId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorViewId", monitorViewId);

            return Query_Basic(p, "cnfg_MonitorAgents_SelectAllByMonitorViewId");
        }

        public int CountAllByMonitorViewId(int monitorViewId, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorViewId", monitorViewId);
            p.Add("@filter", filter);

            return Count(p, "cnfg_MonitorAgents_CountAllByMonitorViewId");
        }

        /// <summary>
        /// INSERT New Monitor Agent
        /// </summary>
        public MonitorAgent Insert(MonitorAgent monitorAgent, Guid correlationId)
        {
            DynamicParameters p = CreateDefaultInsertUpdateParameters(monitorAgent, correlationId);

            // Single throws unless exactly one agent comes back. Because Query groups consecutive
            // rows with the same agent id, several joined rows for the new agent still count as
            // one.
            return Query(p, "cnfg_MonitorAgents_Insert").Single();
        }

        private DynamicParameters CreateDefaultInsertUpdateParameters(MonitorAgent monitorAgent, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", monitorAgent.Name);
            p.Add("@description", monitorAgent.Description);
            p.Add("@authenticationEnabled", monitorAgent.AuthenticationEnabled);
            p.Add("@authenticationKey", monitorAgent.AuthenticationKey);
            p.Add("@serviceURL", monitorAgent.ServiceURL);
            p.Add("@pollingInterval", monitorAgent.PollingInterval);
            p.Add("@timeout", monitorAgent.Timeout);
            p.Add("@retryCount", monitorAgent.RetryCount);
            p.Add("@retryInterval", monitorAgent.RetryInterval);
            p.Add("@website", monitorAgent.WebSite);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }

        /// <summary>
        /// UPDATE Monitor Agent
        /// </summary>
        public MonitorAgent Update(MonitorAgent monitorAgent, Guid correlationId)
        {
            DynamicParameters p = CreateDefaultInsertUpdateParameters(monitorAgent, correlationId);
            // Added after the shared parameters so the procedure knows which row to change.
            p.Add("@monitorAgentId", monitorAgent.MonitorAgentId);

            return Query(p, "cnfg_MonitorAgents_Update").Single();
        }

        /// <summary>
        /// Update the synchronized details of a Monitor Agent
        /// </summary>
        public MonitorAgent UpdateSync(MonitorAgent monitorAgent, Guid correlationId)
        {
            // Only the fields an agent reports about itself are sent; name, URL, polling and
            // authentication settings are left to Update.
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorAgentId", monitorAgent.MonitorAgentId);
            p.Add("@server", monitorAgent.Server);
            p.Add("@environment", monitorAgent.Environment);
            p.Add("@version", monitorAgent.Version);
            p.Add("@agentType", monitorAgent.AgentType);
            p.Add("@isSupportingMetrics", monitorAgent.IsSupportingMetrics);
            p.Add("@isSupportingDynamicValues", monitorAgent.IsSupportingDynamicValues);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            // Required joins any ambient transaction or starts one; Complete must be reached
            // before the scope is disposed, or the work is rolled back.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // The argument is replaced by the procedure's result, so the caller receives null
                // if no row comes back, not the object it passed in.
                monitorAgent = Query(p, "cnfg_MonitorAgents_UpdateSync").FirstOrDefault();
                scope.Complete();
            }

            return monitorAgent;
        }

        /// <summary>
        /// UPDATE Monitor Agent alive state.
        /// </summary>
        public void UpdatePing(int monitorAgentId, bool aliveState, DateTime lastPing)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@isAlive", aliveState);
            // DateTime.MinValue stands for no ping and is stored as database null instead of a
            // date.
            if (lastPing.Equals(DateTime.MinValue))
                p.Add("@lastPing", DBNull.Value);
            else
                p.Add("@lastPing", lastPing);
            p.Add("@domainUser", currentUser);

            using (SqlConnection cnn = GetSqlConnection())
            {
                // If Execute throws, Complete is skipped and disposing the scope rolls the
                // transaction back.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    cnn.Execute("cnfg_MonitorAgents_UpdatePing", p, commandType: CommandType.StoredProcedure);
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// UPDATE Log Text of Monitor Agent.
        /// </summary>
        public void UpdateLogText(int monitorAgentId, string logText)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@logText", logText);
            p.Add("@domainUser", currentUser);

            using (SqlConnection cnn = GetSqlConnection())
            {
                // Same pattern as UpdatePing: one procedure call, completed only when it returns
                // without error.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    cnn.Execute("cnfg_MonitorAgents_UpdateLogText", p, commandType: CommandType.StoredProcedure);
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Delete a Monitor Agent.
        /// </summary>
        public void Delete(int monitorAgentId, Guid? correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@domainUser", currentUser);

            // The correlation id is optional here, unlike the other writes; when absent, the
            // parameter is left out and the procedure's default applies.
            if (correlationId.HasValue)
                p.Add("@correlationId", correlationId);

            using (SqlConnection cnn = GetSqlConnection())
            {
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    // The same parameter set goes to all four procedures, so each receives the
                    // agent id, user and optional correlation id. They run in this order, and an
                    // exception in any of them skips Complete so the scope is not committed.
                    cnn.Execute("cnfg_MonitorAgents_Delete", p, commandType: CommandType.StoredProcedure);
                    cnn.Execute("cnfg_Resources_DeleteByMonitorAgentId", p, commandType: CommandType.StoredProcedure);
                    cnn.Execute("cnfg_Categories_DeleteByMonitorAgentId", p, commandType: CommandType.StoredProcedure);
                    cnn.Execute("cnfg_Applications_DeleteByMonitorAgentId", p, commandType: CommandType.StoredProcedure);
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Goes through the base Execute without the explicit TransactionScope and dependent-row
        /// calls used by Delete.
        /// </summary>
        public void Restore(int monitorAgentId, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_MonitorAgents_Restore");
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Process query, generate the model for monitor agents.
        /// </summary>
        protected List<MonitorAgent> Query(DynamicParameters p, string procedureName)
        {
            // These locals are captured by the mapping lambda and carry state from one row to the
            // next, so the procedure must return all rows of one agent next to each other; rows of
            // an agent that come back split apart produce two separate agents.
            MonitorAgent current = null;
            Resource currentResource = null;
            Category currentCategory = null;
            Application currentApplication = null;
            List<MonitorAgent> monitorAgents = new List<MonitorAgent>();

            using (SqlConnection cnn = GetSqlConnection())
            {
                // splitOn cuts each row at the ResourceId, CategoryId and ApplicationId columns
                // into four objects. Dapper yields null for a part whose split column is null,
                // which is how rows without a resource, category or application arrive.
                cnn.Query<MonitorAgent, Resource, Category, Application, MonitorAgent>(procedureName,
                    (ma, r, c, a) =>
                    {
                        // A new agent starts whenever the id changes; for rows with agent ids 1,
                        // 1, 2 this creates agent 1 on the first row, reuses it on the second, and
                        // starts agent 2 on the third.
                        if (current == null || current.MonitorAgentId != ma.MonitorAgentId)
                        {
                            ma.Resources = new List<Resource>();
                            ma.Categories = new List<Category>();
                            ma.Applications = new List<Application>();
                            current = ma;
                            monitorAgents.Add(current);

                            // Cleared so a resource, category or application from the previous
                            // agent is never attached to the new one.
                            currentResource = null;
                            currentCategory = null;
                            currentApplication = null;
                        }

                        if (r != null && !current.Resources.Any(resource => resource.ResourceId == r.ResourceId))
                        {
                            currentResource = r;
                            current.Resources.Add(currentResource);
                        }
                        else
                        {
                            // A resource seen on an earlier row is looked up again so that this
                            // row's category and application attach to the existing instance, not
                            // to the duplicate Dapper just built.
                            currentResource = r == null ? null : current.Resources.First(resource => resource.ResourceId == r.ResourceId);
                        }
                        
                        // A category seen for the first time is attached to the resource of this
                        // row, if any, and added to the agent's list.
                        if (c != null && !current.Categories.Any(category => category.CategoryId == c.CategoryId))
                        {
                            currentCategory = c;
                            if (currentResource != null)
                                currentResource.Category = currentCategory;
                            current.Categories.Add(currentCategory);
                        }
                        else if (c != null && currentResource != null && currentResource.Category == null)
                            currentResource.Category = c;

                        // Applications follow the same rules as categories: added once per agent
                        // by id, attached to the row's resource if it has none.
                        if (a != null && !current.Applications.Any(application => application.ApplicationId == a.ApplicationId))
                        {
                            currentApplication = a;
                            if (currentResource != null)
                                currentResource.Application = currentApplication;
                            current.Applications.Add(currentApplication);
                        } 
                        else if (a != null && currentResource != null && currentResource.Application == null)
                            currentResource.Application = a;

                        // Dapper's own result list is discarded; the grouped agents are collected
                        // in monitorAgents instead.
                        return current;
                    }, p,
                    splitOn: "ResourceId,CategoryId,ApplicationId",
                    commandType: CommandType.StoredProcedure);
            }

            return monitorAgents;
        }

        /// <summary>
        /// Maps each row to a single MonitorAgent with no splitting or grouping, so child lists
        /// keep whatever the model sets by default.
        /// </summary>
        protected List<MonitorAgent> Query_Basic(DynamicParameters p, string procedureName)
        {
            List<MonitorAgent> monitorAgents = new List<MonitorAgent>();

            using (SqlConnection cnn = GetSqlConnection())
            {
                monitorAgents = cnn.Query<MonitorAgent>(procedureName, p, commandType: CommandType.StoredProcedure).ToList();
            }

            return monitorAgents;
        }
        #endregion

        #region Internal Methods

        internal void WithoutTransaction_DeleteMonitorAgentsInMonitorView(int monitorViewId, List<MonitorAgent> monitorAgents, List<MonitorAgent> oldMonitorAgents, Guid correlationId)
        {
            // A null new list is treated as empty, so every old agent's link to the view is
            // removed.
            if (monitorAgents == null)
                monitorAgents = new List<MonitorAgent>();

            // Except with the id comparer keeps old agents whose id is missing from the new list;
            // for old ids 1, 2, 3 and new id 2, links for 1 and 3 are deleted. Except also drops
            // repeated old ids, so each is deleted once.
            IEnumerable<MonitorAgent> difference = oldMonitorAgents.Except<MonitorAgent>(monitorAgents, new MonitorAgent_Id_Comparer()).ToList();
            foreach (var monitorAgent in difference)
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@monitorAgentId", monitorAgent.MonitorAgentId.Value);
                p.Add("@monitorViewId", monitorViewId);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                Execute(p, "cnfg_MonitorAgentsInMonitorViews_Delete");
            }
        }

        internal void WithoutTransaction_InsertOrUpdateMonitorAgentsInMonitorView(int monitorViewId, List<MonitorAgent> monitorAgents, List<MonitorAgent> oldMonitorAgents, Guid correlationId)
        {
            // Nothing is added for a null or empty list; removals are handled by
            // WithoutTransaction_DeleteMonitorAgentsInMonitorView.
            if (monitorAgents == null || monitorAgents.Count == 0)
                return;

            // A null old list means no links exist yet, so every agent in the new list is
            // inserted.
            if (oldMonitorAgents == null)
                oldMonitorAgents = new List<MonitorAgent>();

            foreach (var monitorAgent in monitorAgents)
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@monitorAgentId", monitorAgent.MonitorAgentId);
                p.Add("@monitorViewId", monitorViewId);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                // Only agents whose id is absent from the old list are inserted; for old ids 1, 2
                // and new ids 2, 4, only 4 gets a link, and agent 2 makes no call.
                if (!oldMonitorAgents.Contains(monitorAgent, new MonitorAgent_Id_Comparer()))
                    Execute(p, "cnfg_MonitorAgentsInMonitorViews_Insert");
                
            }
        }
        #endregion
    }
}
