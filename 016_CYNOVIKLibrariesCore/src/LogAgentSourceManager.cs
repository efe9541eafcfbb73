/*
 * Wraps a LogAgentSources data context to read, count, save, delete and restore log agent sources,
 * and adds two cached lookups keyed by log agent value id. Reads pass straight to the context with
 * a boolean flag that is true in the GetAll and CountAll variants and false in the Active
 * variants. Save picks update or insert from the id, and Save and Delete then call
 * InvalidateCache. The cached lookups keep their results in the inherited _cache under keys that
 * begin with "LogAgentSourceManager_", the same string InvalidateCache passes on.
 */
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Core.Interfaces;
using System.Collections.Generic;
using System;
using CYNOVIK.Libraries.Core.Extensions;

namespace CYNOVIK.Libraries.Core
{
    public class LogAgentSourceManager : BaseManager
    {
        #region Private fields

        /// <summary>
        /// Built from the same connection string and user given to the base manager; every query
        /// and write in this class goes through it.
        /// </summary>
        private readonly LogAgentSources logAgentsContext;

        #endregion Private fields

        #region Constructors

        public LogAgentSourceManager(String connectionString,
                                           String currentUser)
            : base(connectionString, currentUser)
        {
            this.logAgentsContext = new LogAgentSources(connectionString, currentUser);
        }

        #endregion Constructors

        #region Public methods

        public IEnumerable<LogAgentSource> GetAll()
        {
            return logAgentsContext.SelectAll(true);
        }

        public IEnumerable<LogAgentSource> GetAll(int numberOfItems, int page, String filter, long? filterByLogAgentValueId, String orderBy = null)
        {
            return logAgentsContext.SelectAll(true, numberOfItems, page, filter, filterByLogAgentValueId, orderBy);
        }

        public IEnumerable<LogAgentSource> GetAllActive()
        {
            return logAgentsContext.SelectAll(false);
        }

        public IEnumerable<LogAgentSource> GetAllActive(int numberOfItems, int page, string filter, long? filterByLogAgentValueId, String orderBy = null)
        {
            return logAgentsContext.SelectAll(false, numberOfItems, page, filter, filterByLogAgentValueId, orderBy);
        }

        public IEnumerable<LogAgentSource> GetAllByMessageViewId(int messageViewId)
        {
            return logAgentsContext.SelectAllByMessageViewId(messageViewId, true);
        }

        public IEnumerable<LogAgentSource> GetAllActiveByMessageViewId(int messageViewId)
        {
            return logAgentsContext.SelectAllByMessageViewId(messageViewId, false);
        }

        [Obsolete("Use GetById")]
        public LogAgentSource GetByKey(int logAgentSourceId)
        {
            // Only forwards to GetById and adds no behaviour of its own.
            return GetById(logAgentSourceId);
        }

        public LogAgentSource GetById(int logAgentSourceId)
        {
            return this.logAgentsContext.SelectById(logAgentSourceId);
        }

        public LogAgentSource GetByName(String name)
        {
            return logAgentsContext.SelectByName(name);
        }

        public int CountAll(String filter, long? filterByLogAgentValueId)
        {
            return this.logAgentsContext.CountAllLogAgentSources(true, filter, filterByLogAgentValueId);
        }

        public int CountAllActive(String filter, long? filterByLogAgentValueId)
        {
            return this.logAgentsContext.CountAllLogAgentSources(false, filter, filterByLogAgentValueId);
        }

        public void Delete(LogAgentSource logAgentSource)
        {
            this.logAgentsContext.Delete(logAgentSource);
            // Runs only after the delete call returns, so if Delete throws the cache is left as it
            // was.
            InvalidateCache();
        }

        public LogAgentSource Restore(LogAgentSource logAgentSource)
        {
            // Changes the caller's object before saving it; with an id above zero Save routes it
            // to Update, otherwise it is inserted as a new row.
            logAgentSource.IsDeleted = false;

            return Save(logAgentSource);
        }

        public LogAgentSource Save(LogAgentSource logAgentSource)
        {
            LogAgentSource retVal;

            // A null, zero or negative id means a new record: id 7 goes to Update, while id 0 or
            // null goes to Insert.
            if (logAgentSource.LogAgentSourceId != null &&
                logAgentSource.LogAgentSourceId > 0)
            {
                retVal = this.logAgentsContext.Update(logAgentSource);
            }
            else
            {
                retVal = this.logAgentsContext.Insert(logAgentSource);
            }

            this.InvalidateCache();

            return retVal;
        }

        public bool IsLogAgentSourceBizTalkLogAgent(long logAgentValueId)
        {
            // The key embeds the value id, so 42 gives
            // "LogAgentSourceManager_IsLogAgentSourceBizTalkLogAgent_42" and each value id is
            // cached on its own; this lookup passes a time five minutes from now, while
            // CreateIfNotExistsByValueId passes a one-minute TimeSpan.
            string cacheKey = string.Format("LogAgentSourceManager_IsLogAgentSourceBizTalkLogAgent_{0}", logAgentValueId);
            return this._cache.GetOrAdd(
                cacheKey,
                () =>
                {
                    return this.IsLogAgentSourceBizTalkLogAgentInternal(logAgentValueId);
                },
                DateTimeOffset.Now.AddMinutes(5));
        }

        private bool IsLogAgentSourceBizTalkLogAgentInternal(long logAgentValueId)
        {
            LogAgentSource source = logAgentsContext.SelectByValueId(logAgentValueId);

            bool isBizTalkLogAgent = false;

            // True only when a source exists for the value id and its BizTalkLogAgent is set; a
            // missing source gives false rather than an error.
            if (source != null && source.BizTalkLogAgent != null)
            {
                isBizTalkLogAgent = true;
            }
            else
            {
                isBizTalkLogAgent = false;
            }

            return isBizTalkLogAgent;
        }

        public LogAgentSource CreateIfNotExistsByValueId(long logAgentValueId)
        {
            // One cached entry per value id, so repeated calls with the same id inside the
            // one-minute window can reuse the stored source instead of querying or inserting
            // again.
            string cacheKey = string.Format("LogAgentSourceManager_ValueId_{0}", logAgentValueId);
            return this._cache.GetOrAdd(
                cacheKey,
                () =>
                {
                    return this.CreateIfNotExistsByValueIdInternal(logAgentValueId);
                },
                new TimeSpan(0, 1, 0));
        }

        private LogAgentSource CreateIfNotExistsByValueIdInternal(long logAgentValueId)
        {
            // Three outcomes: no row yields a new placeholder, a soft-deleted row is revived, and
            // an active row is returned unchanged.
            LogAgentSource source = logAgentsContext.SelectByValueId(logAgentValueId);

            if (source == null)
            {
                // The placeholder name carries the value id, so 42 gives "Not Set (Value Id 42)".
                source = logAgentsContext.Insert(new LogAgentSource()
                {
                    LogAgentValueId = logAgentValueId,
                    Description = "Inserted from external service",
                    Name = string.Format("Not Set (Value Id {0})", logAgentValueId),
                });
            }
            else if (source.IsDeleted)
            {
                source.IsDeleted = false;
                // Keeps the object returned by Update rather than the local one, so the caller
                // gets what the context hands back.
                source = logAgentsContext.Update(source);
            }

            return source;
        }

        public LogAgentSource GetByLogAgentValueId(long logAgentValueId)
        {
            return logAgentsContext.SelectByValueId(logAgentValueId);
        }

        public bool IsNameAvailable(string logAgentSourceName)
        {
            LogAgentSource source = logAgentsContext.SelectByName(logAgentSourceName);

            return (source == null);
        }

        #endregion // Public methods

        #region Internal methods

        public void InvalidateCache()
        {
            // Both key formats built in this class begin with this string.
            this._cache.Invalidate(new List<string> { "LogAgentSourceManager_" });
        }

        #endregion // Internal methods
    }
}
