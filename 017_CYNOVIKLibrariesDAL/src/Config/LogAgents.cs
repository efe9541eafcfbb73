/*
 * Reads and writes log agent records through named stored procedures with Dapper, each public
 * method filling a DynamicParameters set and running one procedure. Every read goes through the
 * private Query, which turns joined rows of agent, BizTalk agent and status code into one LogAgent
 * per id that carries its status codes. Insert and Update run inside a TransactionScope, pass the
 * child status codes to LogStatusCodes, and then read the saved agent again by id. The internal
 * WithoutTransaction methods open no scope of their own, so whether a caller's changes to log-view
 * links commit together depends on the caller's transaction.
 */
using Dapper;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class LogAgents : DataAccess
    {
        #region Constructor(s)
        public LogAgents(string connectionString, string currentUser) : base(connectionString, currentUser) { }
        #endregion

        #region Select
        public List<LogAgent> SelectAll(bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return this.Query(p, "cnfg_LogAgents_SelectAll").ToList();
        }

        /// <summary>
        /// Optional arguments are added only when set, so an empty filter or order and a null value
        /// id send no parameter at all. Both SelectAll overloads call the same procedure; this one
        /// adds the paging values.
        /// </summary>
        public List<LogAgent> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter, long? filterByLogAgentValueId, string orderBy = default(string))
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!string.IsNullOrEmpty(filter))
                p.Add("@filter", filter);
            if (filterByLogAgentValueId.HasValue)
                p.Add("@filterByLogAgentValueId", filterByLogAgentValueId);
            if (!string.IsNullOrEmpty(orderBy))
                p.Add("@orderBy", orderBy);

            return this.Query(p, "cnfg_LogAgents_SelectAll").ToList();
        }

        /// <summary>
        /// Applies the same optional-filter rules as the paged SelectAll, so the count covers the
        /// same rows that the pages split.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter, long? filterByLogAgentValueId)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!string.IsNullOrEmpty(filter))
                p.Add("@filter", filter);
            if (filterByLogAgentValueId.HasValue)
                p.Add("@filterByLogAgentValueId", filterByLogAgentValueId);

            return this.Count(p, "cnfg_LogAgents_CountAll");
        }

        public List<LogAgent> SelectAllByLogViewId(int logViewId, bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@logViewId", logViewId);
            p.Add("@includeDeleted", includeDeleted);

            return this.Query(p, "cnfg_LogAgents_SelectAllByLogViewId").ToList();
        }

        public LogAgent SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);

            // SingleOrDefault returns null when no agent comes back and throws if the grouped rows
            // hold more than one agent.
            return this.Query(p, "cnfg_LogAgents_SelectByName").SingleOrDefault();
        }

        public LogAgent SelectById(int logAgentId)
        {
            var p = new DynamicParameters();
            p.Add("@logAgentId", logAgentId);

            return this.Query(p, "cnfg_LogAgents_SelectById").SingleOrDefault();
        }

        public LogAgent SelectByValueId(long valueId)
        {
            var p = new DynamicParameters();
            p.Add("@logAgentValueId", valueId);

            return this.Query(p, "cnfg_LogAgents_SelectByValueId").SingleOrDefault();
        }
        #endregion

        #region Delete/Restore
        /// <summary>
        /// Only LogAgentId is read from logAgent. The current user and the correlation id go to the
        /// procedure with it.
        /// </summary>
        public void Delete(LogAgent logAgent, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@logAgentId", logAgent.LogAgentId);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);

            this.Execute(p, "cnfg_LogAgents_Delete");
        }

        public void Restore(LogAgent logAgent, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@logAgentId", logAgent.LogAgentId);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);

            this.Execute(p, "cnfg_LogAgents_Restore");
        }
        #endregion

        #region Insert/Update
        public LogAgent Insert(LogAgent logAgent, Guid correlationId)
        {
            // Built with this instance's connection string and user, so child writes use the same
            // database identity.
            var logStatusCodes = new LogStatusCodes(this.connectionString, this.currentUser);
            var p = this.CreateDefaultInsertUpdateParameters(logAgent, correlationId);

            // Required joins an ambient transaction or starts one. If Complete is not reached
            // because of an exception, disposing the scope rolls back both the agent insert and
            // the status codes.
            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws unless exactly one agent comes back. The new id is written onto
                // the caller's object, and the next line depends on it.
                var result = this.Query(p, "cnfg_LogAgents_Insert").Single();
                logAgent.LogAgentId = result.LogAgentId;
                // The old list is passed as null, because a freshly inserted agent has no stored
                // status codes to compare against.
                logStatusCodes.WithoutTransaction_InsertOrUpdate(logAgent.LogAgentId.Value, logAgent.LogStatusCodes, default(List<LogStatusCode>), correlationId);

                ts.Complete();
            }

            // Runs after the scope closes and returns the stored state with its status codes, not
            // the object that was passed in.
            return this.SelectById(logAgent.LogAgentId.Value);
        }

        public LogAgent Update(LogAgent logAgent, Guid correlationId)
        {
            var logStatusCodes = new LogStatusCodes(this.connectionString, this.currentUser);
            var p = this.CreateDefaultInsertUpdateParameters(logAgent, correlationId);
            p.Add("@logAgentId", logAgent.LogAgentId);
            p.Add("@isActive", logAgent.IsActive);
            p.Add("@isDeleted", logAgent.IsDeleted);

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // The stored codes are read before any write, so the following calls compare the
                // new list against the state before this update.
                var oldLogStatusCodes = logStatusCodes.SelectByLogAgent(logAgent.LogAgentId.Value);
                // The row returned is discarded, but Single still throws unless the procedure
                // yields exactly one agent.
                this.Query(p, "cnfg_LogAgents_Update").Single();
                // Removal runs before insert or update, and both calls get the new and the old
                // lists.
                logStatusCodes.WithoutTransaction_Delete(logAgent.LogAgentId.Value, logAgent.LogStatusCodes, oldLogStatusCodes, correlationId);
                logStatusCodes.WithoutTransaction_InsertOrUpdate(logAgent.LogAgentId.Value, logAgent.LogStatusCodes, oldLogStatusCodes, correlationId);
                ts.Complete();
            }

            return this.SelectById(logAgent.LogAgentId.Value);
        }

        /// <summary>
        /// Holds the fields that insert and update share. Update adds the id and the active and
        /// deleted flags.
        /// </summary>
        private DynamicParameters CreateDefaultInsertUpdateParameters(LogAgent logAgent, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@logAgentValueId", logAgent.LogAgentValueId);
            p.Add("@name", logAgent.Name);
            p.Add("@description", logAgent.Description);
            p.Add("@webSite", logAgent.WebSite);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }

        internal void WithoutTransaction_DeleteLogAgentsInLogView(int logViewId, List<LogAgent> logAgents, List<LogAgent> oldLogAgents, Guid correlationId)
        {
            // A null list counts as empty, so every old agent is unlinked. Example: old {1,2,3},
            // new {2} gives deletes for 1 and 3.
            if (logAgents == null) logAgents = new List<LogAgent>();
            foreach (var oldLogAgent in oldLogAgents.Except(logAgents, new LogAgent_Id_Comparer()).ToList())
            {
                var p = new DynamicParameters();
                p.Add("@logAgentId", oldLogAgent.LogAgentId.Value);
                p.Add("@logViewId", logViewId);
                p.Add("@domainUser", this.currentUser);
                p.Add("@correlationId", correlationId);

                this.Execute(p, "cnfg_LogAgentsInLogViews_Delete");
            }
        }

        internal void WithoutTransaction_InsertOrUpdateLogAgentsInLogView(int logViewId, List<LogAgent> logAgents, List<LogAgent> oldLogAgents, Guid correlationId)
        {
            // A null or empty list writes nothing here. Removing links is left to
            // WithoutTransaction_DeleteLogAgentsInLogView.
            if (logAgents == null || logAgents.Count == 0) return;
            if (oldLogAgents == null) oldLogAgents = new List<LogAgent>();
            var comparer = new LogAgent_Id_Comparer();

            foreach (var logAgent in logAgents)
            {
                var p = new DynamicParameters();
                p.Add("@logAgentId", logAgent.LogAgentId);
                p.Add("@logViewId", logViewId);
                p.Add("@artifactRenaming", logAgent.ArtifactRenaming);
                p.Add("@domainUser", this.currentUser);
                p.Add("@correlationId", correlationId);

                // An agent with no match in the old list is inserted. A matched agent is updated
                // only when Strings.Compare reports that ArtifactRenaming changed. Otherwise no
                // call is made.
                var oldLogAgent = oldLogAgents.FirstOrDefault(la => (comparer.Equals(logAgent, la)));
                if (oldLogAgent == null)
                {
                    this.Execute(p, "cnfg_LogAgentsInLogViews_Insert");
                }
                else if (!Strings.Compare(oldLogAgent.ArtifactRenaming, logAgent.ArtifactRenaming))
                {
                    this.Execute(p, "cnfg_LogAgentsInLogViews_Update");
                }
            }
        }
        #endregion

        #region Query
        /// <summary>
        /// Groups multi-mapped rows into agents. The rows for one agent must arrive next to each
        /// other, because only the most recent agent is checked.
        /// </summary>
        private List<LogAgent> Query(DynamicParameters p, string procedureName)
        {
            LogAgent current = default(LogAgent);
            var result = new List<LogAgent>();
            using (var cnn = this.GetSqlConnection())
            {
                // splitOn cuts each row at the BizTalkLogAgentId and LogStatusCodeId columns.
                // Example: rows (1,A), (1,B), (2,C) give agent 1 with codes A and B and agent 2
                // with code C.
                var data = cnn.Query<LogAgent, BizTalkLogAgent, LogStatusCode, LogAgent>(procedureName, (las, bla, lsc) =>
                {
                    // A new id starts a fresh agent with an empty code list and attaches that
                    // row's BizTalk agent. Later rows with the same id reuse current.
                    if (current == null || !(current.LogAgentId == las.LogAgentId))
                    {
                        las.LogStatusCodes = new List<LogStatusCode>();
                        las.BizTalkLogAgent = bla;
                        result.Add(las); current = las;
                    }
                    // A null status code part means an agent row with no code, so the list stays
                    // empty.
                    if (lsc != null) { current.LogStatusCodes.Add(lsc); }
                    return current;
                }, p, splitOn: "BizTalkLogAgentId,LogStatusCodeId", commandType: CommandType.StoredProcedure);
            }

            // Holds the agents the mapping closure collected, in the order their first row
            // arrived.
            return result;
        }
        #endregion
    }
}
