/*
 * Exposes monitor view configuration on top of the MonitorViews data context, built from the
 * connection string and user held by BaseManager. Most methods pass their arguments straight to
 * the context and return its result, often copied into a new list. GetById is the only read served
 * from the shared _cache, keyed by view id with a 15-second expiry. Save, Delete and Restore call
 * InvalidateCache afterwards with a prefix that matches those keys. Queries by role return an
 * empty list or zero for an empty role list, without calling the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Extensions;
using CYNOVIK.Libraries.Core.Extensions;


using LazyCache;

using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using CYNOVIK.Libraries.Core.Interfaces;

using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    public class MonitorViewManager : BaseManager
    {
        /// <summary>
        /// Created once in the constructor and used by every method.
        /// </summary>
        private readonly MonitorViews _monitorViewsContext;

        public MonitorViewManager(string databaseConnectionString, string currentUser)
            : base(databaseConnectionString, currentUser)
        {
            _monitorViewsContext = new MonitorViews(_databaseConnectionString, _currentUser);
        }


        public List<Model.Config.MonitorView> Get(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            // Filtering, field selection and paging come entirely from the ItemSelect, where
            // clauses and OrderedPagedResult handed to the context.
            return _monitorViewsContext.Select(select, queryWhere, limitResult);
        }

        public int Count(List<IQueryWhere> queryWhere)
        {
            return _monitorViewsContext.Count(queryWhere);
        }

        /// <summary>
        /// Selects all active Monitor Views
        /// </summary>
        /// <returns>Returns a list of all active Monitor Views</returns>
        public IList<MonitorView> GetAll()
        {
            // Differs from GetAllActive only by passing true instead of false to SelectAll. The
            // query is an identity projection, so ToList just materialises the rows into a new
            // list.
            var query = from m in _monitorViewsContext.SelectAll(true) select m;
            return query.ToList();
        }

        public IList<MonitorView> GetAll(int numberOfItems, int page, string filter = "", int? statusCode = null, int? integrationId = null, string orderBy = null)
        {
            // The paging, filter, status, integration and order arguments reach SelectAll
            // unchanged.
            var query = from m in _monitorViewsContext.SelectAll(true, numberOfItems, page, filter, statusCode, integrationId, orderBy) select m;

            return query.ToList();
        }

        public IList<MonitorView> GetAllActive(int numberOfItems, int page, string filter = "", int? statusCode = null, int? integrationId = null, string orderBy = null)
        {
            var query = from m in _monitorViewsContext.SelectAll(false, numberOfItems, page, filter, statusCode, integrationId, orderBy) select m;

            return query.ToList();
        }

        public int CountAll(string filter = "", int? statusCode = null, int? integrationId = null)
        {
            // Uses the same flag and filters as the paged GetAll, so the pair can supply both a
            // page and its total.
            return _monitorViewsContext.CountAll(true, filter, statusCode, integrationId);
        }

        public int CountAllActive(string filter = "", int? statusCode = null, int? integrationId = null)
        {
            // Pairs with the paged GetAllActive in the same way, passing false.
            return _monitorViewsContext.CountAll(false, filter, statusCode, integrationId);
        }

        /// <summary>
        /// Selects all active Monitor Views
        /// </summary>
        /// <returns>Returns a list of all active Monitor Views</returns>
        public IList<MonitorView> GetAllActive()
        {
            var query = from m in _monitorViewsContext.SelectAll(false) select m;
            return query.ToList();
        }

        /// <summary>
        /// OBSOLETE - use GetById
        /// </summary>
        /// <param name="monitorViewId"></param>
        /// <returns></returns>
        [Obsolete("Use GetById")]
        public MonitorView GetByKey(int monitorViewId)
        {
            return GetById(monitorViewId);
        }
        public MonitorView GetById(int monitorViewId)
        {
            // Retrieve from cache
            string key = string.Format("{0}_{1}", "MonitorViewManager_GetById", monitorViewId);

            // Keys look like MonitorViewManager_GetById_42 and expire 15 seconds after being
            // added, not after the last read. Writes that do not call InvalidateCache can be
            // hidden from this method until the entry expires.
            return _cache.GetOrAdd(key, () =>
            {
                // Retrieve from DAL
                return _monitorViewsContext.SelectById(monitorViewId);
            }, DateTimeOffset.Now.AddSeconds(15));
        }

        /// <summary>
        /// Selects single, active Monitor View by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public MonitorView GetByName(string name)
        {
            // Not cached, so each call queries the context.
            var monitorView = _monitorViewsContext.SelectByName(name);
            return monitorView;
        }

        /// <summary>
        /// OBSOLETE - use GetByIdForAllowedUser
        /// </summary>
        /// <param name="monitorViewId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [Obsolete("Use GetByIdForAllowedUser")]
        public MonitorView GetByKey(int monitorViewId, int userId)
        {
            return GetByIdForAllowedUser(monitorViewId, userId);
        }

        /// <summary>
        /// Selects single, active Monitor View by messageViewId, but only if the current user 
        /// is included in one of the Monitor Views roles
        /// </summary>
        /// <param name="monitorViewId"></param>
        /// <returns>Selected, active Monitor View</returns>
        public MonitorView GetByIdForAllowedUser(int monitorViewId, int userId)
        {
            // Reads the context directly instead of the GetById cache, so the role check uses the
            // stored view, not a copy up to 15 seconds old.
            MonitorView monitorView = _monitorViewsContext.SelectById(monitorViewId);

            if (monitorView == null)
            {
                throw new ArgumentException(String.Format("The Monitor View with id: {0}, does not exist", monitorViewId));
            }

            // Access requires the user id to appear among the users of at least one of the view's
            // roles. Because Any on an empty collection is false, a view with no roles rejects
            // every user.
            if (!monitorView.Roles.Any(r => r.Users.Any(u => u.UserId == userId)))
            {
                throw new ArgumentException("The current user is not allowed to use the Monitor View: '" + monitorView.Name + "'");
            }

            return monitorView;
        }

        /// <summary>
        /// Selects light, active Monitor Views by roles. Light: UserIds, ActionIds, Message and Alarm in Roles is not included. 
        /// Also, Resource related properties in MonitorView is not included.
        /// </summary>
        /// <param name="roles"></param>
        /// <returns>Returns a list of light, active Monitor Views</returns>
        public List<MonitorView> GetMonitorViewsLightByRoles(List<Role> roles, int numberOfItems = -1, int page = -1, string filter = "", List<int> statusCodes = null, List<int> integrationIds = null, string orderBy = null)
        {
            List<MonitorView> monitorViews = new List<MonitorView>();

            // An empty role list returns an empty list without a database call; a null list throws
            // on Count.
            if (roles.Count > 0)
            {
                // Role ids come from GetUniqueItemIds. The -1 paging defaults and the filter lists
                // go to SelectLightByRoles unchanged.
                var query = from monitorView in _monitorViewsContext.SelectLightByRoles(roles.GetUniqueItemIds(), numberOfItems, page, filter, statusCodes, integrationIds, orderBy) select monitorView;
                monitorViews = query.ToList();
            }

            return monitorViews;
        }

        public IList<MonitorView> GetMonitorViewsByResource(int resourceId)
        {
            var query = from m in _monitorViewsContext.SelectByResource(resourceId) select m;
            return query.ToList();
        }

        public MonitorView Save(MonitorView monitorView)
        {
            MonitorView retMonitorView;

            // Whether MessageViewId is set decides between update and insert, so a view without
            // that id is always inserted.
            if (monitorView.MessageViewId.HasValue)
            {
                retMonitorView = _monitorViewsContext.Update(monitorView);
            }
            else
            {
                retMonitorView = _monitorViewsContext.Insert(monitorView);
            }

            // Runs after either branch, so cached GetById results made before the save are dropped
            // along with other keys under the prefix.
            InvalidateCache();

            return retMonitorView;
        }

        public void InvalidateCache()
        {
            // Invalidate all keys in cache related to MonitorView

            _cache.Invalidate("MonitorViewManager_");
        }

        public void Delete(MonitorView monitorView, Guid correlationId)
        {
            _monitorViewsContext.Delete(monitorView, correlationId);
            InvalidateCache();
        }

        public void Restore(MonitorView monitorView, Guid correlationId)
        {
            _monitorViewsContext.Restore(monitorView, correlationId);
            InvalidateCache();
        }

        /// <summary>
        /// Counts active Monitor Views from a list of Roles
        /// NOTE Only the RoleId is used from the provided list
        /// </summary>
        /// <param name="roles"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public int CountByRoles(List<Role> roles, string filter = null, List<int> statusCodes = null, List<int> integrationIds = null)
        {
            // An empty role list gives 0 without querying; only the role ids are sent to the
            // context.
            if (roles.Count == 0)
            {
                return 0;
            }

            return _monitorViewsContext.CountByRoles(roles.GetUniqueItemIds(), filter, statusCodes, integrationIds);
        }

        public List<MonitorView> GetMonitorViewsByRecurrence()
        {
            return _monitorViewsContext.SelectByRecurrence();
        }

        public List<MonitorStatus> GetAllStatus()
        {
            return _monitorViewsContext.SelectStatusAll(true);
        }

        public List<MonitorStatus> GetAllActiveStatus()
        {
            return _monitorViewsContext.SelectStatusAll(false);
        }

        public List<MonitorStatus> GetAllStatusByRoles(List<Role> roles)
        {
            List<MonitorStatus> monitorStatuses = new List<MonitorStatus>();

            if (roles.Count > 0)
            {
                // Same empty-list rule as CountByRoles: no roles means an empty status list and no
                // database call.
                monitorStatuses = _monitorViewsContext.SelectStatusByRoles(roles.GetUniqueItemIds());
            }

            return monitorStatuses;
        }

        public void ExcludeResource(int messageViewId, ResourceExcluded resourceExcluded)
        {
            // ExcludeResource, DeleteResource and UpdateAlarmPlugin do not call InvalidateCache.
            // If a cached view carries the data they change, GetById can return the earlier state
            // for up to 15 seconds.
            _monitorViewsContext.ExcludeResource(messageViewId, resourceExcluded);
        }

        public void DeleteResource(int messageViewId, int resourceId)
        {
            _monitorViewsContext.DeleteResource(messageViewId, resourceId);
        }

        public List<MonitorView> GetMonitorViewsLightByAlarm(Alarm alarm)
        {
            return _monitorViewsContext.SelectLightByAlarm(alarm);
        }

        public List<MonitorView> GetMonitorViewsLightByResource(Resource resource)
        {
            return _monitorViewsContext.SelectLightByResource(resource);
        }

        public void UpdateAlarmPlugin(MonitorView monitorView, Guid correlationId)
        {
            _monitorViewsContext.UpdateAlarmPlugin(monitorView, correlationId);
        }

        public bool IsNameAvailable(string name)
        {
            // The name counts as taken whenever SelectByName returns a view, so that method's
            // matching rules decide availability.
            var view = _monitorViewsContext.SelectByName(name);
            if (view == null)
                return true;

            return false;
        }
    }
}
