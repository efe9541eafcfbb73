/*
 * Reads and writes log views through a LogViews DAL object that is created once in the
 * constructor. The first boolean sent to SelectAll and CountAll is true for GetAll and CountAll
 * and false for the Active variants. GetById and the unpaged light-by-roles lookup cache their
 * results under keys that begin with "LogViewManager_". Save, Delete and Restore call
 * InvalidateCache with that prefix afterwards. The role-based methods return an empty list or zero
 * for an empty role list without calling the DAL.
 */
using System;
using LazyCache;
using System.Collections.Generic;
using System.Linq;

using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Extensions;

namespace CYNOVIK.Libraries.Core
{
    public class LogViewManager : BaseManager
    {
        /// <summary>
        /// Shared by every method here. It is the only path by which this class reaches the log
        /// view tables.
        /// </summary>
        private readonly LogViews logViewsContext;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString">the database connection string</param>
        /// <param name="domainUser"></param>
        public LogViewManager(string connectionString, string domainUser)
            : base(connectionString, domainUser)
        {
            logViewsContext = new LogViews(connectionString, domainUser);
        }

        /// <summary>
        /// Passes true, the same flag CountAll uses, so this list and that count cover the same
        /// set. The Active methods pass false instead.
        /// </summary>
        public List<LogView> GetAll()
        {
            return logViewsContext.SelectAll(true);
        }

        public IList<LogView> GetAll(int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            return logViewsContext.SelectAll(true, numberOfItems, page, filter, orderBy).ToList();
        }

        public int CountAll(string filter = "")
        {
            return logViewsContext.CountAll(true, filter);
        }

        public IList<LogView> GetAllActive()
        {
            return logViewsContext.SelectAll(false).ToList();
        }

        /// <summary>
        /// Get All Active LogViews with paging.
        /// </summary>
        /// <param name="numberOfItems"></param>
        /// <param name="page"></param>
        /// <param name="filter"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public IList<LogView> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            return logViewsContext.SelectAll(false, numberOfItems, page, filter, orderBy).ToList();
        }

        /// <summary>
        /// Count All Active LogViews
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public int CountAllActive(string filter = "")
        {
            return logViewsContext.CountAll(false, filter);
        }

        [Obsolete("Use GetById")]
        public LogView GetByKey(int logViewId)
        {
            return GetById(logViewId);
        }

        public LogView GetById(int logViewId)
        {
            // Caches each view for 15 seconds under a key holding its id, for example
            // "LogViewManager_42". GetByIdForAllowedUser and GetByName go to the DAL directly and
            // skip this cache.
            return _cache.GetOrAdd($"LogViewManager_{logViewId}", () => logViewsContext.SelectById(logViewId), DateTimeOffset.Now.AddSeconds(15));
        }
        [Obsolete("Use GetByIdForAllowedUser")]
        public LogView GetByKey(int logViewId, int userId)
        {
            return GetByIdForAllowedUser(logViewId, userId);
        }

        /// <summary>
        /// Throws ArgumentException in two cases: when the id has no view, and when no role
        /// attached to the view contains the given user. It returns the view only when the user is
        /// found in at least one role.
        /// </summary>
        public LogView GetByIdForAllowedUser(int logViewId, int userId)
        {
            var logView = logViewsContext.SelectById(logViewId);

            if (logView == null)
                throw new ArgumentException("The Log View does not exist");

            // For example, a view with roles A and B passes for user 7 if either role's Users list
            // holds an entry with UserId 7. It fails if neither role does.
            if (!logView.Roles.Any(r => r.Users.Any(u => u.UserId == userId)))
                throw new ArgumentException("The current user is not allowed to use the Log View '" + logView.Name + "'");

            return logView;
        }

        public LogView GetByName(string name)
        {
            return logViewsContext.SelectByName(name);
        }

        public List<LogView> GetLogViewsByRoles(List<Role> roles)
        {
            var logViews = new List<LogView>();

            // For an empty role list the method returns the empty list created above without
            // calling the DAL. A null list throws NullReferenceException here.
            if (roles.Count > 0)
            {
                logViews = logViewsContext.SelectByRoles(roles.GetUniqueItemIds());
            }

            return logViews;
        }

        public List<LogView> GetLogViewsByRoles(List<Role> roles, int numberOfItems, int page, string filter = "")
        {
            var logViews = new List<LogView>();

            if (roles.Count > 0)
            {
                logViews = logViewsContext.SelectByRoles(roles.GetUniqueItemIds(), numberOfItems, page, filter);
            }

            return logViews;
        }

        public List<LogView> GetLogViewsLightByRoles(List<Role> roles)
        {
            if (roles.Count > 0)
            {
                // The key is built from the ids that GetUniqueItemIds returns, joined with commas.
                // If those ids come back as 3 and 5, the key is "LogViewManager_ByRoles_3,5", so a
                // different order of the same ids produces a separate cache entry.
                var rolesIds = string.Join(",", roles.GetUniqueItemIds().Select(a => a.ToString()));
                var cacheKey = "LogViewManager_ByRoles_" + rolesIds;
                // No expiration is given, so the entry stays under the cache's default policy
                // until InvalidateCache removes it through the shared key prefix.
                return _cache.GetOrAdd(cacheKey, () => logViewsContext.SelectLightByRoles(roles.GetUniqueItemIds()));
            }
            else
            {
                return new List<LogView>();
            }
        }

        public List<LogView> GetLogViewsLightByRoles(List<Role> roles, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            var logViews = new List<LogView>();

            if (roles.Count > 0)
            {
                logViews = logViewsContext.SelectLightByRoles(roles.GetUniqueItemIds(), numberOfItems, page, filter, orderBy);
            }

            return logViews.ToList();
        }

        public int CountByRoles(List<Role> roles, string filter = "")
        {
            // An empty role list returns zero without querying, matching the empty list the paged
            // role lookup returns.
            if (roles.Count == 0)
                return 0;

            return logViewsContext.CountByRoles(roles.GetUniqueItemIds(), filter);
        }

        /// <summary>
        /// Save a LogView
        /// </summary>
        /// <param name="logView">the LogView to be saved</param>
        /// <param name="correlationId"></param>
        /// <returns>The saved LogView</returns>
        public LogView Save(LogView logView, Guid correlationId)
        {
            LogView toRet;

            // A LogViewId with a value means an update; a null id means an insert, which returns
            // the saved view.
            if (logView.LogViewId.HasValue)
            {
                toRet = logViewsContext.Update(logView, correlationId);
            }
            else
            {
                toRet = logViewsContext.Insert(logView, correlationId);
            }

            // Runs after every write so that GetById and the cached role lists do not go on
            // serving the view as it was before the change.
            InvalidateCache();

            return toRet;
        }

        public void InvalidateCache()
        {
            _cache.Invalidate("LogViewManager_");
        }

        public void Delete(LogView logView, Guid correlationId)
        {
            logViewsContext.Delete(logView, correlationId);
            InvalidateCache();
        }

        public void Restore(LogView logView, Guid correlationId)
        {
            logViewsContext.Restore(logView, correlationId);
            InvalidateCache();
        }

        public bool IsNameAvailable(string name)
        {
            // Reads straight from the DAL rather than the cache, so a view saved a moment earlier
            // already counts as taken.
            return logViewsContext.SelectByName(name) == null;
        }
    }
}
