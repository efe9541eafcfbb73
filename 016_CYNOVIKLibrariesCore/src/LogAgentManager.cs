/*
 * Reads and writes log agent records through one LogAgents data context. The paired All and Active
 * methods differ only in the boolean passed to the context's select and count calls. Save picks
 * update or insert from the id and then clears this class's cached lookups, and Delete does the
 * same. Lookups by value id are cached: one answers whether an agent has BizTalk settings, and the
 * other finds the agent or else inserts a placeholder or restores a deleted one.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;
using LazyCache;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    public class LogAgentManager : BaseManager
    {
        private readonly LogAgents logAgentsContext;


        public LogAgentManager(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {

            // The base class receives the same connection string and user; the _cache used below
            // comes from it.
            logAgentsContext = new LogAgents(connectionString, currentUser);
        }


        #region Select

        public List<LogAgent> GetAll()
        {
            return logAgentsContext.SelectAll(true);
        }

        public List<LogAgent> GetAllActive()
        {
            return logAgentsContext.SelectAll(false);
        }

        public List<LogAgent> GetAll(int numberOfItems, int page, string filter, long? filterByLogAgentValueId, string orderBy = null)
        {
            return logAgentsContext.SelectAll(true, numberOfItems, page, filter, filterByLogAgentValueId, orderBy);
        }
        

        public List<LogAgent> GetAllActive(int numberOfItems, int page, string filter, long? filterByLogAgentValueId, string orderBy = null)
        {
            return logAgentsContext.SelectAll(false, numberOfItems, page, filter, filterByLogAgentValueId, orderBy);
        }

        public List<LogAgent> GetAllByLogViewId(int messageViewId)
        {
            return logAgentsContext.SelectAllByLogViewId(messageViewId, true);
        }

        public List<LogAgent> GetAllActiveByLogViewId(int logViewId)
        {
            return logAgentsContext.SelectAllByLogViewId(logViewId, false);
        }

        public LogAgent GetById(int logAgentId)
        {
            return logAgentsContext.SelectById(logAgentId);
        }

        public LogAgent GetByName(string name)
        {
            return logAgentsContext.SelectByName(name);
        }

        public int CountAll(string filter, long? filterByLogAgentValueId)
        {
            return logAgentsContext.CountAll(true, filter, filterByLogAgentValueId);
        }

        public int CountAllActive(string filter, long? filterByLogAgentValueId)
        {
            return logAgentsContext.CountAll(false, filter, filterByLogAgentValueId);
        }

        #endregion Select

        #region Delete

        public void Delete(LogAgent logAgent, Guid correlationId)
        {
            logAgentsContext.Delete(logAgent, correlationId);
            // Clears cached lookups so that later value-id lookups reread the changed row.
            InvalidateCache();
        }

        public void Restore(LogAgent logAgent, Guid correlationId)
        {
            logAgentsContext.Restore(logAgent, correlationId);
            // Restores the row and also clears the in-memory flag, so the caller's object matches
            // without a reload.
            logAgent.IsDeleted = false;
        }

        #endregion Delete

        /// <summary>
        /// An id that is null, zero or negative means a new agent and is inserted; a positive id is
        /// updated. The cache is cleared in both cases.
        /// </summary>
        public LogAgent Save(LogAgent logAgent, Guid correlationId)
        {
            LogAgent retLogAgent;
            if (logAgent.LogAgentId != null && logAgent.LogAgentId > 0)
            {
                retLogAgent = logAgentsContext.Update(logAgent, correlationId);
            }
            else
            {
                retLogAgent = logAgentsContext.Insert(logAgent, correlationId);
            }

            InvalidateCache();
            return retLogAgent;
        }

        public bool IsLogAgentBizTalkLogAgent(long logAgentValueId)
        {
            var cachedKey = string.Format("LogAgentManager_IsLogAgentBizTalkLogAgent_{0}", logAgentValueId);

            // Cached for five minutes per value id, so a change to the agent's BizTalk settings
            // may show up late unless the cache is cleared.
            return _cache.GetOrAdd(cachedKey, () => IsLogAgentBizTalkLogAgentInternal(logAgentValueId), DateTimeOffset.Now.AddMinutes(5));             
        }

        private bool IsLogAgentBizTalkLogAgentInternal(long logAgentValueId)
        {
            var logAgent = logAgentsContext.SelectByValueId(logAgentValueId);
            // True only when an agent with that value id exists and has BizTalk log agent settings
            // attached.
            return (logAgent != null && logAgent.BizTalkLogAgent != null);
        }

        public LogAgent CreateIfNotExistsByValueId(long logAgentValueId, Guid correlationId)
        {
            var cachedKey = string.Format("LogAgentManager_ValueId_{0}", logAgentValueId);            
            
            // Unlike the other entries, this one expires after one minute, given as a TimeSpan.
            return _cache.GetOrAdd(cachedKey, () => CreateIfNotExistsByValueIdInternal(logAgentValueId, correlationId), TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Always returns an agent unless the data calls fail. ExternalLogManager also calls this
        /// method directly under its own cache.
        /// </summary>
        internal LogAgent CreateIfNotExistsByValueIdInternal(long logAgentValueId, Guid correlationId)
        {
            var logAgent = logAgentsContext.SelectByValueId(logAgentValueId);

            if (logAgent == null)
            {
                // For example, value id 42 becomes an agent named "Not Set (Value Id 42)" with a
                // placeholder description.
                logAgent = logAgentsContext.Insert(new LogAgent
                {
                    LogAgentValueId = logAgentValueId,
                    Description = "Inserted from some external service",
                    Name = string.Format("Not Set (Value Id {0})", logAgentValueId),
                }, correlationId);
            }
            else if (logAgent.IsDeleted)
            {
                logAgentsContext.Restore(logAgent, correlationId);
                // Reads the row again after restoring it, so the returned agent reflects the
                // restored state rather than the deleted one.
                logAgent = logAgentsContext.SelectByValueId(logAgentValueId);
            }

            return logAgent;
        }

        public LogAgent GetByLogAgentValueId(long logAgentValueId)
        {
            return logAgentsContext.SelectByValueId(logAgentValueId);
        }

        public bool IsNameAvailable(string logAgentName)
        {
            // A name counts as available only when no agent with that exact lookup result exists.
            return logAgentsContext.SelectByName(logAgentName) == null;
        }

        public void InvalidateCache()
        {
            // The list holds the "LogAgentManager_" prefix that starts every cache key this class
            // builds.
            _cache.Invalidate(new List<string>
            {
                "LogAgentManager_",
            });
        }

    }
}
