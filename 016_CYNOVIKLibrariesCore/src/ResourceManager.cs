/*
 * Gives query and write access to monitored resources through the Resources data context created
 * in the constructor from BaseManager's connection string and user. Nearly every method forwards
 * to the context. Many come in pairs that differ only in the boolean passed first: true for the
 * GetAll-style variants, false for the Active ones. Paged Get methods have Count partners that
 * take the same filters, so a caller can pair a page with its total. Save picks Insert or Update
 * from whether the resource has an id, and Restore reloads a resource, clears IsDeleted and saves
 * it through Save.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;


using LazyCache;

namespace CYNOVIK.Libraries.Core
{
    public class ResourceManager : BaseManager
    {
        /// <summary>
        /// Created once in the constructor and shared by every method; this manager does not use
        /// the cache.
        /// </summary>
        private readonly Resources _resourceContext;

        public ResourceManager(string databaseConnectionString, string currentUser)
            : base(databaseConnectionString, currentUser)
        {
            _resourceContext = new Resources(_databaseConnectionString, _currentUser);
        }

        /// <summary>
        /// Selects all, both active and deleted Resources
        /// </summary>
        /// <returns>Returns a list of all, both active and deleted Resources</returns>
        public List<Resource> GetAll()
        {
            return _resourceContext.SelectAll(true);
        }

        /// <summary>
        /// Selects all active Resources
        /// </summary>
        /// <returns>Returns a list of all active Resources</returns>
        public List<Resource> GetAllActive()
        {
            return _resourceContext.SelectAll(false);
        }

        public List<Resource> GetAll(int numberOfItems, int page, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, string orderBy = "")
        {
            // numberOfItems and page reach the context as given. CountAll with the same filter
            // arguments returns the matching total.
            return _resourceContext.SelectAll(true, numberOfItems, page, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds, orderBy);
        }

        public List<Resource> GetAllActive(int numberOfItems, int page, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, string orderBy = "")
        {
            return _resourceContext.SelectAll(false, numberOfItems, page, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds, orderBy);
        }

        public int CountAll(string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null)
        {
            return _resourceContext.CountAll(true, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds);
        }

        public int CountAllActive(string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null)
        {
            return _resourceContext.CountAll(false, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds);
        }

        public List<Resource> GetFromInput(int numberOfItems, int page, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, List<int> resourceIds = null, List<int> excludedResourceIds = null, string orderBy = "")
        {
            // Compared with GetAll, it adds lists of resource ids to include and to exclude on top
            // of the filters, passing true first.
            return _resourceContext.SelectFromInput(true, numberOfItems, page, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds, resourceIds, excludedResourceIds, orderBy);
        }

        public List<Resource> GetFromInputActive(int numberOfItems, int page, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, List<int> resourceIds = null, List<int> excludedResourceIds = null, string orderBy = "")
        {
            return _resourceContext.SelectFromInput(false, numberOfItems, page, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds, resourceIds, excludedResourceIds, orderBy);
        }

        public int CountFromInput(string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, List<int> resourceIds = null, List<int> excludedResourceIds = null)
        {
            // Takes the same filters as GetFromInput, without paging or ordering, so the two can
            // back one paged list.
            return _resourceContext.CountFromInput(true, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds, resourceIds, excludedResourceIds);
        }

        public int CountFromInputActive(string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, List<int> remonitorAgentIds = null, List<int> excludedRemonitorAgentIds = null)
        {
            // remonitorAgentIds and excludedRemonitorAgentIds fill the positions that carry
            // resourceIds and excludedResourceIds in CountFromInput, so this method is the count
            // that matches GetFromInputActive.
            return _resourceContext.CountFromInput(false, filter, statusCodes, monitorAgentIds, categoryIds, applicationIds, remonitorAgentIds, excludedRemonitorAgentIds);
        }

        public List<Resource> GetByMonitorAgentId(int sourceId, int numberOfItems, int page, string s = "")
        {
            // Passes true where GetActiveByMonitorAgentId passes false; the filter is named s here
            // and filter there.
            return _resourceContext.SelectByMonitorAgentId(sourceId, true, numberOfItems, page, s);
        }

        public int CountByMonitorAgentId(int sourceId, string s = "")
        {
            // Pairs with the paged GetByMonitorAgentId, using the same flag and filter.
            return _resourceContext.CountByMonitorAgentId(sourceId, true, s);
        }

        /// <summary>
        /// Selects all Resources by MonitorAgentId, both active and deleted
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns></returns>
        public List<Resource> GetByMonitorAgentId(int sourceId)
        {
            return _resourceContext.SelectByMonitorAgentId(sourceId, true);
        }

        /// <summary>
        /// Selects all active Resources by MonitorAgentId
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns></returns>
        public List<Resource> GetActiveByMonitorAgentId(int sourceId)
        {
            return _resourceContext.SelectByMonitorAgentId(sourceId, false);
        }

        public List<Resource> GetActiveByMonitorAgentId(int sourceId, int numberOfItems, int page, string filter = "")
        {
            return _resourceContext.SelectByMonitorAgentId(sourceId, false, numberOfItems, page, filter);
        }

        public int CountActiveByMonitorAgentId(int sourceId, string filter = "")
        {
            return _resourceContext.CountByMonitorAgentId(sourceId, false, filter);
        }

        /// <summary>
        /// OBSOLETE - use GetById
        /// </summary>
        /// <param name="resourceId"></param>
        /// <returns></returns>
        [Obsolete("Use GetById")]
        public Resource GetByKey(int resourceId)
        {
            return GetById(resourceId);
        }
        public Resource GetById(int resourceId)
        {
            // Unlike MonitorViewManager.GetById, nothing is cached here, so every call reads the
            // context.
            return _resourceContext.SelectById(resourceId);
        }

        /// <summary>
        /// Selects single, both active and deleted Resource by Id with AutoHealing values included
        /// </summary>
        /// <param name="key">Primary key of the Resource to select</param>
        /// <returns>Selected Resource, both active and deleted with AutoHealing values included</returns>
        public Resource GetByKeyWithAutoHealing(int key)
        {
            return _resourceContext.SelectByIdWithAutoHealing(key);
        }

        /// <summary>
        /// Selects single, active Resource by Name
        /// </summary>
        /// <param name="name"></param>
        /// <returns>Selected, active Resource</returns>
        public Resource GetByName(string name)
        {
            var resource = _resourceContext.SelectByName(name);

            return resource;
        }

        #region Monitor Views

        /// <summary>
        /// Select all Resources in Monitor View, both active and deleted
        /// </summary>
        /// <param name="messageViewId"></param>
        /// <returns>Returns all, both active and deleted Resources in Monitor View</returns>
        public List<Resource> GetByMessageViewId(int messageViewId)
        {
            // Calls SelectByMessageViewId, a different context method from the
            // SelectAllByMessageViewId used by GetAllByMessageViewId.
            return _resourceContext.SelectByMessageViewId(messageViewId);
        }

        /// <summary>
        /// Select all Resources in Monitor View, both active and deleted
        /// </summary>
        /// <param name="messageViewId"></param>
        /// <returns>Returns all, both active and deleted Resources in Monitor View</returns>
        public List<Resource> GetAllByMessageViewId(int messageViewId)
        {
            return _resourceContext.SelectAllByMessageViewId(messageViewId);
        }
        public List<Resource> GetAllByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", int? sourceId = null, int? categoryId = null, int? applicationId = null, string logText = "", int statusCode = -1, string orderBy = null)
        {
            // statusCode defaults to -1 and the optional ids to null; all of them reach the
            // context unchanged. CountAllByMessageViewId with the same filters gives the total.
            return _resourceContext.SelectAllByMessageViewId(messageViewId, numberOfItems, page, filter, sourceId, categoryId, applicationId, logText, statusCode, orderBy);
        }

        public int CountAllByMessageViewId(int messageViewId)
        {
            return _resourceContext.CountAllByMessageViewId(messageViewId);
        }

        public int CountAllByMessageViewId(int messageViewId, string filter = "", int? sourceId = null, int? categoryId = null, int? applicationId = null, string logText = "", int statusCode = -1)
        {
            // Same filters as the paged GetAllByMessageViewId, without paging or ordering.
            return _resourceContext.CountAllByMessageViewId(messageViewId, filter, sourceId, categoryId, applicationId, logText, statusCode);
        }

        public List<ResourceExcluded> GetAllExcludedByMessageViewId(int messageViewId)
        {
            return _resourceContext.SelectExcludedByMessageViewId(messageViewId);
        }

        #endregion

        #region Monitor Agents

        /// <summary>
        /// Select all Resources by MonitorAgentId, both active and deleted
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns>Returns all, both active and deleted Resources of the Monitor Agent</returns>
        public List<Resource> GetAllByMonitorAgentId(int sourceId)
        {

            // Gives the same result as GetByMonitorAgentId(sourceId), because both pass true to
            // SelectByMonitorAgentId.
            return _resourceContext.SelectByMonitorAgentId(sourceId, true);
        }

        #endregion

        #region ServiceDesk

        public List<Resource> GetByArticleId(int articleId) // for ServiceDesk plugin
        {
            return _resourceContext.SelectAllByArticleId(articleId);
        }

        public List<Resource> GetAllWhereAutoHealingHasOccurred()
        {
            return _resourceContext.SelectAllWithAutoHealingOccurred();
        }

        #endregion

        public virtual void Delete(int resourceId, Guid? correlationId = null)
        {
            // The correlation id is optional here; null is passed through to the context as is.
            _resourceContext.Delete(resourceId, correlationId);
        }
        public virtual void Delete(Resource resource, Guid? correlationId = null)
        {
            // Both Delete overloads end in the same context call. This one needs ResourceId set,
            // because nullable .Value throws InvalidOperationException when it is missing.
            _resourceContext.Delete(resource.ResourceId.Value, correlationId);
        }

        public virtual Resource Restore(int resourceId, Guid? correlationId = null)
        {
            Resource resource;
            // A null result from GetById makes the next line throw NullReferenceException.
            resource = GetById(resourceId);
            resource.IsDeleted = false;
            // Persists through the virtual Save, so a subclass that overrides Save also changes
            // how Restore stores the resource. If the loaded resource has an id, Save takes the
            // update branch.
            return Save(resource, correlationId);
        }

        public virtual Resource Save(Resource resource, Guid? correlationId = null)
        {
            // A resource without an id is inserted and one with an id is updated. Insert and
            // Update below skip this choice, so callers using them directly must pick the right
            // one.
            if (resource.ResourceId.HasValue)
            {
                return _resourceContext.Update(resource, correlationId);
            }
            else
            {
                return _resourceContext.Insert(resource, correlationId);
            }
        }

        public virtual Resource Insert(Resource resource, Guid? correlationId = null)
        {
            return _resourceContext.Insert(resource, correlationId);
        }

        public virtual Resource Update(Resource resource, Guid? correlationId = null)
        {
            return _resourceContext.Update(resource, correlationId);
        }

        public List<ResourceStatus> GetAllStatusByMonitorViewId(int messageViewId)
        {
            return _resourceContext.SelectAllStatusByMessageViewId(messageViewId);
        }

        /// <summary>
        /// The bulk methods require a correlation id, while the single-resource writes take an
        /// optional one.
        /// </summary>
        public void BulkUpdate(List<Resource> resources, Guid correlationId)
        {
            _resourceContext.BulkUpdate(resources, correlationId);
        }

        public List<Resource> MonitorViewsCount(List<Resource> resources)
        {
            // Hands the list to the context and returns the list the context produces.
            return _resourceContext.MonitorViewsCount(resources);
        }

        public void BulkDelete(List<Resource> resources, Guid correlationId)
        {
            _resourceContext.BulkDelete(resources, correlationId);
        }

        public void BulkInsert(List<Resource> resources, Guid correlationId)
        {
            _resourceContext.BulkInsert(resources, correlationId);
        }

    }
}
