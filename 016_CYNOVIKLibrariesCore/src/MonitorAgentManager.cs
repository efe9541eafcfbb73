/*
 * Exposes monitor agents through a thin layer over the MonitorAgents data context. The GetAll and
 * CountAll variants pass true as the first SelectAll or CountAll argument, and the Active variants
 * pass false. Save inserts or updates depending on whether MonitorAgentId is set. Several methods
 * read MonitorAgentId.Value directly, so they need an agent that has already been saved.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    public class MonitorAgentManager
    {
        private readonly MonitorAgents monitorAgentContext;

        public MonitorAgentManager(string connectionString, string domainUser)
        {
            this.monitorAgentContext = new MonitorAgents(connectionString, domainUser);
        }
        
        public List<MonitorAgent> GetAll()
        {
            return monitorAgentContext.SelectAll(true);
        }

        public List<MonitorAgent> GetAllActive()
        {
            return monitorAgentContext.SelectAll(false);
        }

        /// <summary>
        /// The paged overloads forward filter, agentType, basicModel and orderBy unchanged. Empty
        /// strings and a null orderBy are the defaults.
        /// </summary>
        public List<MonitorAgent> GetAll(int numberOfItems, int page, string filter = "", string agentType = "", bool basicModel = false, string orderBy = null)
        {
            return monitorAgentContext.SelectAll(true, numberOfItems, page, filter, agentType, basicModel, orderBy);
        }

        public List<MonitorAgent> GetAllActive(int numberOfItems, int page, string filter = "", string agentType = "", bool basicModel = false, string orderBy = null)
        {
            return monitorAgentContext.SelectAll(false, numberOfItems, page, filter, agentType, basicModel, orderBy);
        }

        public int CountAll(string filter = "", string agentType = "")
        {
            return monitorAgentContext.CountAll(true, filter, agentType);
        }

        public int CountAllActive(string filter = "", string agentType = "")
        {
            return monitorAgentContext.CountAll(false, filter, agentType);
        }

        public MonitorAgent GetById(int monitorAgentId, bool basicModel = false)
        {
            return monitorAgentContext.SelectById(monitorAgentId, basicModel);
        }

        /// <summary>
        /// The obsolete attribute is marked as an error, so any call to GetByKey fails to compile;
        /// GetById performs the same lookup.
        /// </summary>
        [Obsolete("Use GetById(monitorAgentId, basicModel) instead", true)]
        public MonitorAgent GetByKey(int key, bool basicModel = false)
        {
            return monitorAgentContext.SelectById(key, basicModel);
        }

        public MonitorAgent GetByName(string name)
        {
            return this.monitorAgentContext.SelectByName(name);
        }

        /// <summary>
        /// Unless includeDeleted is passed as false, the list also contains agents flagged as
        /// deleted.
        /// </summary>
        public List<MonitorAgent> GetByMonitorViewId(int monitorViewId, bool includeDeleted = true)
        {
            return this.monitorAgentContext.SelectByMonitorViewId(monitorViewId, includeDeleted);
        }

        /// <summary>
        /// The messageViewId argument is passed as the view id to SelectAllByMonitorViewId and
        /// CountAllByMonitorViewId.
        /// </summary>
        public IList<MonitorAgent> GetAllByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            return monitorAgentContext.SelectAllByMonitorViewId(messageViewId, numberOfItems, page, filter, orderBy);
        }
        
        public int CountAllByMessageViewId(int messageViewId, string filter = "")
        {
            return monitorAgentContext.CountAllByMonitorViewId(messageViewId, filter);
        }

        /// <summary>
        /// An agent with no MonitorAgentId is inserted; any id, including one that does not exist,
        /// leads to an update.
        /// </summary>
        public virtual MonitorAgent Save(MonitorAgent source, Guid correlationId)
        {
            if (source.MonitorAgentId.HasValue)
            {
                return this.monitorAgentContext.Update(source, correlationId); 
            }
            else
            {
                return this.monitorAgentContext.Insert(source, correlationId);
            }
        }
        
        public virtual void Delete(MonitorAgent source, Guid? correlationId = null)
        {
            // Reading MonitorAgentId.Value throws InvalidOperationException for an agent that was
            // never saved.
            this.monitorAgentContext.Delete(source.MonitorAgentId.Value, correlationId);
        }

        public void Delete(int monitorAgentId, Guid correlationId)
        {
            this.monitorAgentContext.Delete(monitorAgentId, correlationId);
        }

        public void Restore(int monitorAgentId, Guid correlationId)
        {
            this.monitorAgentContext.Restore(monitorAgentId, correlationId);
        }

        /// <summary>
        /// The timestamp is taken once, so the value written with the ping and the value returned
        /// to the caller are identical.
        /// </summary>
        public DateTime AliveStatus(MonitorAgent source, bool aliveState)
        {
            DateTime timestamp = DateTime.UtcNow;
            monitorAgentContext.UpdatePing(source.MonitorAgentId.Value, aliveState, timestamp);
            return timestamp;
        }
        public void SaveLogText(MonitorAgent source, string logText)
        {
            monitorAgentContext.UpdateLogText(source.MonitorAgentId.Value, logText);
        }

        /// <summary>
        /// There is no insert branch here, unlike Save: the agent is always passed to UpdateSync.
        /// </summary>
        public MonitorAgent SaveSync(MonitorAgent source, Guid correlationId)
        {
            return monitorAgentContext.UpdateSync(source, correlationId);
        }

        /// <summary>
        /// Check if name available for reuse
        /// </summary>
        /// <param name="sourceName">Name to Check</param>
        /// <returns>True if available</returns>
        public bool IsNameAvailable(string sourceName)
        {
            // A name counts as available only when no agent with that name is found.
            MonitorAgent source = this.monitorAgentContext.SelectByName(sourceName);

            return source == null;
        }
    }
}
