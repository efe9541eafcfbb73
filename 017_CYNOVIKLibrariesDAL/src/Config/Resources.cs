/*
 * Reads and writes monitored resources through stored procedures called with Dapper, building each
 * call's parameters from the method arguments. Most reads pass through one of three row mappers.
 * Each mapper folds the joined rows into one Resource per ResourceId and attaches its agent,
 * category, application and, in one variant, its auto healings. Update uses the auto healing
 * mapper's output as its contract: a resource whose AutoHealings is null keeps its stored auto
 * healings, and a loaded list is treated as the complete desired set. Bulk writes send whole lists
 * as one table-valued parameter, tagged with the current user and a correlation id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using VALRITO.Libraries.Common.Data;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using log4net;
using Application = CYNOVIK.Libraries.Model.Config.Application;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Every method opens its own connection through the base class, so instances hold no per-call
    /// state beyond the connection string and user given to the constructor.
    /// </summary>
    public class Resources : CYNOVIK.Libraries.DAL.Base.DataAccess
    {
        public Resources(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        /// <summary>
        /// Unpaged variant of the same procedure as the paged overload. It only sends the deleted
        /// flag, and it uses the auto healing mapper, so each resource carries a non-null
        /// AutoHealings list.
        /// </summary>
        public List<Resource> SelectAll(bool includeDeleted)
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);

            return QueryWithAutoHealing(p, "cnfg_Resources_SelectAll");
        }

        /// <summary>
        /// Paging values are passed through unchanged; their meaning and any bounds are decided by
        /// the procedure. A blank filter or orderBy is left out entirely, so the procedure falls
        /// back to its own defaults for those parameters.
        /// </summary>
        public List<Resource> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, string orderBy = "")
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!String.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);

            // A null status list becomes empty so the status code table is always sent. The other
            // id lists are passed on as given, null included.
            if (statusCodes == null)
                statusCodes = new List<MonitorStatusCode>();

            // The enum values are cast to their integer codes because the table parameter carries
            // plain ints.
            var statusCodeInts = statusCodes.Select(sc => (int)sc).ToList();
            IdArrayTableType.AddIdTable(p, statusCodeInts, "statusCodes");
            IdArrayTableType.AddIdTable(p, monitorAgentIds, "monitorAgentIds");
            IdArrayTableType.AddIdTable(p, categoryIds, "categoryIds");
            IdArrayTableType.AddIdTable(p, applicationIds, "applicationIds");

            if (!String.IsNullOrWhiteSpace(orderBy))
                p.Add("@orderBy", orderBy);

            return QueryWithAutoHealing(p, "cnfg_Resources_SelectAll");
        }

        /// <summary>
        /// Takes the same filter set as the paged SelectAll, minus paging and ordering. Pass the
        /// same arguments to both so the total matches the pages.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null)
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);

            if (statusCodes == null)
                statusCodes = new List<MonitorStatusCode>();

            var statusCodeInts = statusCodes.Select(sc => (int)sc).ToList();
            IdArrayTableType.AddIdTable(p, statusCodeInts, "statusCodes");
            IdArrayTableType.AddIdTable(p, monitorAgentIds, "monitorAgentIds");
            IdArrayTableType.AddIdTable(p, categoryIds, "categoryIds");
            IdArrayTableType.AddIdTable(p, applicationIds, "applicationIds");

            return Count(p, "cnfg_Resources_CountAll");
        }

        /// <summary>
        /// Pairs with SelectFromInput. It adds explicit resource ids to include and exclude on top
        /// of the SelectAll filters.
        /// </summary>
        public int CountFromInput(bool includeDeleted, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, List<int> resourceIds = null, List<int> excludedResourceIds = null)
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);

            if (statusCodes == null)
                statusCodes = new List<MonitorStatusCode>();

            var statusCodeInts = statusCodes.Select(sc => (int)sc).ToList();
            IdArrayTableType.AddIdTable(p, statusCodeInts, "statusCodes");
            IdArrayTableType.AddIdTable(p, monitorAgentIds, "monitorAgentIds");
            IdArrayTableType.AddIdTable(p, categoryIds, "categoryIds");
            IdArrayTableType.AddIdTable(p, applicationIds, "applicationIds");
            IdArrayTableType.AddIdTable(p, resourceIds, "resourceIds");
            IdArrayTableType.AddIdTable(p, excludedResourceIds, "excludedResourceIds");

            return Count(p, "cnfg_Resources_CountFromInput");
        }

        /// <summary>
        /// Uses the plain mapper, so unlike SelectAll the returned resources have no auto healings
        /// attached.
        /// </summary>
        public List<Resource> SelectFromInput(bool includeDeleted, int numberOfItems, int page, string filter = "", List<MonitorStatusCode> statusCodes = null, List<int> monitorAgentIds = null, List<int> categoryIds = null, List<int> applicationIds = null, List<int> resourceIds = null, List<int> excludedResourceIds = null, string orderBy = "")
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!String.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);

            if (statusCodes == null)
                statusCodes = new List<MonitorStatusCode>();

            var statusCodeInts = statusCodes.Select(sc => (int)sc).ToList();
            IdArrayTableType.AddIdTable(p, statusCodeInts, "statusCodes");
            IdArrayTableType.AddIdTable(p, monitorAgentIds, "monitorAgentIds");
            IdArrayTableType.AddIdTable(p, categoryIds, "categoryIds");
            IdArrayTableType.AddIdTable(p, applicationIds, "applicationIds");
            IdArrayTableType.AddIdTable(p, resourceIds, "resourceIds");
            IdArrayTableType.AddIdTable(p, excludedResourceIds, "excludedResourceIds");

            if (!String.IsNullOrWhiteSpace(orderBy))
                p.Add("@orderBy", orderBy);

            return Query(p, "cnfg_Resources_SelectFromInput");
        }

        public List<Resource> SelectByMonitorAgentId(int monitorAgentId, bool includeDeleted, int numberOfItems, int page, string filter = "")
        {
            var p = new DynamicParameters();

            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!string.IsNullOrEmpty(filter))
                p.Add("@s", filter);

            return Query(p, "cnfg_Resources_SelectByMonitorAgentId");
        }

        public int CountByMonitorAgentId(int monitorAgentId, bool includeDeleted, string filter = "")
        {
            var p = new DynamicParameters();

            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
                p.Add("@s", filter);

            return Count(p, "cnfg_Resources_CountByMonitorAgentId");
        }

        public List<ResourceExcluded> SelectExcludedByMessageViewId(int monitorViewId)
        {
            var p = new DynamicParameters();

            p.Add("@messageViewId", monitorViewId);

            return Query_Excluded(p, "cnfg_ResourcesExcludedFromMessageView_SelectByMessageViewId");
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any call site fails to compile and must
        /// switch to SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public Resource SelectByKey(int resourceId)
        {
            return this.SelectById(resourceId);
        }

        /// <summary>
        /// Returns null when the procedure yields no row.
        /// </summary>
        public Resource SelectById(int resourceId)
        {
            var p = new DynamicParameters();

            p.Add("@resourceId", resourceId);

            var resource = QueryWithAutoHealing(p, "cnfg_Resources_SelectByKey").FirstOrDefault();

            // Same procedure as SelectByIdWithAutoHealing, but the loaded auto healings are
            // dropped, so null here means "not loaded" rather than "none". Passing such a resource
            // to Update leaves its stored auto healings as they are.
            if (resource != null)
                resource.AutoHealings = null;

            return resource;
        }

        /// <summary>
        /// Also a compile-time error to call; it forwards to SelectByIdWithAutoHealing.
        /// </summary>
        [Obsolete("Use SelectByIdWithAutoHealing", true)]
        public virtual Resource SelectByKeyWithAutoHealing(int resourceId)
        {
            return this.SelectByIdWithAutoHealing(resourceId);
        }

        /// <summary>
        /// Returns null when no row matches. Otherwise AutoHealings is always a list, empty when
        /// the resource has none. That makes the result fit for Update when the auto healings are
        /// meant to be replaced.
        /// </summary>
        public Resource SelectByIdWithAutoHealing(int resourceId)
        {
            var p = new DynamicParameters();

            p.Add("@resourceId", resourceId);

            return QueryWithAutoHealing(p, "cnfg_Resources_SelectByKey").FirstOrDefault();
        }

        /// <summary>
        /// Returns the first row the procedure yields, or null when it yields none.
        /// </summary>
        public virtual Resource SelectByName(string name)
        {
            var p = new DynamicParameters();

            p.Add("@name", name);

            return Query(p, "cnfg_Resources_SelectByName").FirstOrDefault();
        }

        /// <summary>
        /// The plain mapper already returns a list, so ToList only makes a copy.
        /// </summary>
        public List<Resource> SelectByMessageViewId(int messageViewId)
        {
            var p = new DynamicParameters();

            p.Add("@messageViewId", messageViewId);

            return Query(p, "cnfg_Resources_SelectByMessageViewId").ToList();
        }

        /// <summary>
        /// Same procedure as the paged overload, called with only the view id and mapped with auto
        /// healings.
        /// </summary>
        public List<Resource> SelectAllByMessageViewId(int messageViewId)
        {
            var p = new DynamicParameters();

            p.Add("@messageViewId", messageViewId);

            return QueryWithAutoHealing(p, "cnfg_Resources_SelectAllByMessageViewId");
        }

        public List<Resource> SelectAllByArticleId(int articleId)
        {
            var p = new DynamicParameters();

            p.Add("@articleId", articleId);

            return Query(p, "cnfg_Resources_SelectByArticleId");
        }

        /// <summary>
        /// Every filter is sent even when it is null or empty, so the procedure gets a null for
        /// each absent nullable filter. Only orderBy is dropped when blank.
        /// </summary>
        public List<Resource> SelectAllByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", int? monitorAgentId = null, int? categoryId = null, int? applicationId = null, string logText = "", int? statusCode = null, string orderBy = null)
        {
            var p = new DynamicParameters();

            p.Add("@messageViewid", messageViewId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@filter", filter);
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@categoryId", categoryId);
            p.Add("@applicationId", applicationId);
            p.Add("@logTextFilter", logText);
            p.Add("@statusCode", statusCode);

            if (!string.IsNullOrWhiteSpace(orderBy))
                p.Add("@orderBy", orderBy);

            return QueryWithAutoHealing(p, "cnfg_Resources_SelectAllByMessageViewId").ToList();
        }

        /// <summary>
        /// Sends no parameters; the selection is made entirely by the procedure, and the rows are
        /// mapped with their auto healings.
        /// </summary>
        public List<Resource> SelectAllWithAutoHealingOccurred()
        {
            var p = new DynamicParameters();

            return QueryWithAutoHealing(p, "cnfg_ResourcesWithAutoHealingOccurred_SelectAll");
        }

        public int CountAllByMessageViewId(int messageViewId)
        {
            var p = new DynamicParameters();

            p.Add("@messageViewId", messageViewId);

            return Count(p, "cnfg_Resources_CountAllByMessageViewId");
        }

        /// <summary>
        /// The status code defaults to -1 and is always sent. The paged select instead sends null
        /// when no status is given, so pass the status explicitly when counts must match pages.
        /// </summary>
        public int CountAllByMessageViewId(int messageViewId, string filter = "", int? monitorAgentId = null, int? categoryId = null, int? applicationId = null, string logText = "", int statusCode = -1)
        {
            var p = new DynamicParameters();

            p.Add("@messageViewId", messageViewId);
            p.Add("@filter", filter);
            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@categoryId", categoryId);
            p.Add("@applicationId", applicationId);
            p.Add("@logTextFilter", logText);
            p.Add("@statusCode", statusCode);

            return Count(p, "cnfg_Resources_CountAllByMessageViewId");
        }

        public List<Resource> SelectByMonitorAgentId(int monitorAgentId, bool includeDeleted)
        {
            var p = new DynamicParameters();

            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_Resources_SelectByMonitorAgentId").ToList();
        }

        public Resource SelectByMonitorAgentIdAndName(int monitorAgentId, string name)
        {
            var p = new DynamicParameters();

            p.Add("@monitorAgentId", monitorAgentId);
            p.Add("@name", name);

            // First throws InvalidOperationException when no row matches, rather than returning
            // null.
            return Query(p, "cnfg_Resources_SelectByMonitorAgentIdAndName").First();
        }

        /// <summary>
        ///     Per Nov 9, 2015, we do not update MonitorViews. 
        ///     Use cnfg_Resources_BulkInsert and cnfg_Resources_BulkUpdate to MonitorView also.
        /// </summary>
        /// <param name="resource"></param>
        [Obsolete("Insert is deprecated, please use BulkInsert instead.")]
        public Resource Insert(Resource resource, Guid? correlationId)
        {
            // The monitor agent is required, since its id is read without a null check.
            // Application and category are optional and are simply omitted when null.
            var p = new DynamicParameters();

            p.Add("@name", resource.Name);
            p.Add("@description", resource.Description);
            p.Add("@monitorAgentId", resource.MonitorAgent.MonitorAgentId);

            if (resource.Application != null)
                p.Add("@applicationId", resource.Application.ApplicationId);

            if (resource.Category != null)
                p.Add("@categoryId", resource.Category.CategoryId);

            p.Add("@statusCode", resource.StatusCode);
            p.Add("@logText", resource.LogText);
            p.Add("@website", resource.WebSite);

            p.Add("@expectedOkStatusCode", resource.ExpectedOkStatusCode);
            p.Add("@expectedWarningStatusCode", resource.ExpectedWarningStatusCode);
            p.Add("@expectedErrorStatusCode", resource.ExpectedErrorStatusCode);
            p.Add("@expectedUnavailableStatusCode", resource.ExpectedUnavailableStatusCode);

            p.Add("@domainUser", currentUser);
            // Without a correlation id the parameter is left out, so the procedure's own default
            // applies.
            if (correlationId.HasValue)
            {
                p.Add("@correlationId", correlationId);
            }
            // The procedure must return the inserted row; First throws if it returns none.
            return Query(p, "cnfg_Resources_Insert").First();
        }

        /// <summary>
        ///     Per Nov 9, 2015, we do not update MonitorViews.
        ///     Use cnfg_Resources_BulkInsert and cnfg_Resources_BulkUpdate to MonitorView also.
        /// </summary>
        /// <param name="resources"></param>
        /// <param name="correlationId"></param>
        public void BulkUpdate(List<Resource> resources, Guid correlationId)
        {
            // The resources are converted into one DataTable for a table-valued parameter. When
            // that table has no rows, the method returns without touching the database or logging.
            System.Data.DataTable data = ResourcesTableType.Create(resources);

            if (VALRITO.Libraries.Common.Data.DataTable.HasData(data))
            {
                // Logs the row count before the call, so the log records intended updates even if
                // the procedure then fails.
                log.Info($"Gallerel Monitoring Service: Found {VALRITO.Libraries.Common.Data.DataTable.CountRows(data)} rows of data to update");

                var p = new DynamicParameters();

                p.Add("@data", data);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                // One procedure call updates the whole batch, and every row shares the same user
                // and correlation id.
                Execute(p, "cnfg_Resources_BulkUpdate");
            }
        }

        /// <summary>
        ///     Per Nov 9, 2015, cnfg_Resources_MonitorViewsCount do only count MonitorViews yet to process.
        /// </summary>
        /// <param name="resources"></param>
        public List<Resource> MonitorViewsCount(List<Resource> resources)
        {
            // Only resource ids go to the procedure. The counts returned are copied onto the
            // matching objects in the caller's list, which is changed in place and returned.
            System.Data.DataTable data = ResourcesIdsTableType.Create(resources);

            if (VALRITO.Libraries.Common.Data.DataTable.HasData(data))
            {
                var p = new DynamicParameters();

                p.Add("@data", data);

                using (var connection = GetSqlConnection())
                {
                    foreach (var rc in connection.Query<Resource>("cnfg_Resources_MonitorViewsCount", p, commandType: CommandType.StoredProcedure))
                    {
                        // Single throws if a returned id matches no item in the list, or more than
                        // one. The input list therefore needs unique ids covering every row the
                        // procedure returns. Resources with no returned row keep their current
                        // count.
                        resources.Single(r => r.ResourceId == rc.ResourceId).MonitorViewsCount = rc.MonitorViewsCount;
                    }
                }
            }

            return resources;
        }

        /// <summary>
        /// Works like BulkUpdate, including the empty-table skip, but calls the delete procedure.
        /// </summary>
        public void BulkDelete(List<Resource> resources, Guid correlationId)
        {
            System.Data.DataTable data = ResourcesTableType.Create(resources);

            if (VALRITO.Libraries.Common.Data.DataTable.HasData(data))
            {
                log.Info($"Gallerel Monitoring Service: Found {VALRITO.Libraries.Common.Data.DataTable.CountRows(data)} rows of data to delete");

                var p = new DynamicParameters();

                p.Add("@data", data);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                Execute(p, "cnfg_Resources_BulkDelete");
            }
        }

        /// <summary>
        ///     Per Nov 9, 2015, we do not update MonitorViews.
        ///     Use cnfg_Resources_BulkInsert and cnfg_Resources_BulkUpdate to MonitorView also.
        /// </summary>
        /// <param name="resources"></param>
        /// <param name="correlationId"></param>
        public void BulkInsert(List<Resource> resources, Guid correlationId)
        {
            // Works like BulkUpdate, including the empty-table skip, but calls the insert
            // procedure.
            System.Data.DataTable data = ResourcesTableType.Create(resources);

            if (VALRITO.Libraries.Common.Data.DataTable.HasData(data))
            {
                log.Info($"Gallerel Monitoring Service: Found {VALRITO.Libraries.Common.Data.DataTable.CountRows(data)} rows of data to insert");

                DynamicParameters p = new DynamicParameters();

                p.Add("@data", data);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                Execute(p, "cnfg_Resources_BulkInsert");
            }
        }

        /// <summary>
        ///     Per Nov 9, 2015, we do not update MonitorViews.
        ///     Use cnfg_Resources_BulkInsert and cnfg_Resources_BulkUpdate to MonitorView also.
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="correlationId"></param>
        /// <returns></returns>
        public Resource Update(Resource resource, Guid? correlationId)
        {
            // A generated id is used when none is given. The auto healing deletes, the resource
            // update and the auto healing writes then all share one correlation id.
            if (correlationId == null)
                correlationId = SequentialGuid.NewSequentialGuid();

            // Used only to read the stored auto healings before anything is changed.
            var _autoHealings = new AutoHealings(this.connectionString, this.currentUser);

            var p = new DynamicParameters();

            p.Add("@resourceId", resource.ResourceId);
            p.Add("@website", resource.WebSite);
            p.Add("@isDeleted", resource.IsDeleted);

            p.Add("@expectedOkStatusCode", resource.ExpectedOkStatusCode);
            p.Add("@expectedWarningStatusCode", resource.ExpectedWarningStatusCode);
            p.Add("@expectedErrorStatusCode", resource.ExpectedErrorStatusCode);
            p.Add("@expectedUnavailableStatusCode", resource.ExpectedUnavailableStatusCode);

            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            // Connections opened inside this scope enlist in the ambient transaction. If any step
            // throws before Complete, disposing the scope rolls back the enlisted work.
            using (var outerAutoHealingsTransaction = new System.Transactions.TransactionScope())
            {
                // Snapshot the underlying AutoHealings
                var oldAutoHealings = _autoHealings.SelectByResourceId((int)resource.ResourceId);

                // Deletion comes before the resource update and the inserts. Stored auto healings
                // dropped from the resource are removed first, and the inserts that follow never
                // compete with them.
                DeleteAutoHealingsInResource(resource, oldAutoHealings, correlationId.Value);

                // Only the website, deleted flag and expected status codes are sent. Other changed
                // fields on the resource, such as name or category, are not written here.
                Query(p, "cnfg_Resources_Update").First();

                // Runs after the resource row is updated and inside the same scope. For example,
                // stored ids {1,2,3} and a resource holding id 2 plus one new entry: ids 1 and 3
                // are deleted, 2 is updated and the new entry is inserted.
                InsertOrUpdateAutoHealingsInResource(resource, correlationId.Value);

                outerAutoHealingsTransaction.Complete();
            }

            // Re-reads after the scope is disposed, so the caller gets the stored state.
            // AutoHealings is null on that result because SelectById clears it.
            return this.SelectById((int)resource.ResourceId);
        }

        /// <summary>
        /// Deletes by id alone. As with Insert, a null correlation id is left out of the
        /// parameters.
        /// </summary>
        public void Delete(int resourceId, Guid? correlationId)
        {
            var p = new DynamicParameters();

            p.Add("@resourceId", resourceId);
            p.Add("@domainUser", currentUser);

            if (correlationId.HasValue)
            {
                p.Add("@correlationId", correlationId);
            }
            Execute(p, "cnfg_Resources_Delete");
        }

        /// <summary>
        /// Maps each row directly to a ResourceStatus with no multi-mapping, so no rows are merged.
        /// </summary>
        public List<ResourceStatus> SelectAllStatusByMessageViewId(int monitorViewId)
        {
            var p = new DynamicParameters();

            p.Add("@messageViewId", monitorViewId);

            using (var connection = GetSqlConnection())
            {
                return connection.Query<ResourceStatus>("cnfg_Resources_Status_SelectByMessageViewId", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Folds the joined rows into resources. The procedure must return all rows for one
        /// resource next to each other: rows R1, R1, R2 give two resources, but R1, R2, R1 would
        /// give R1 twice.
        /// </summary>
        protected List<Resource> Query(DynamicParameters p, string procedureName)
        {
            Resource current = null;
            var resources = new List<Resource>();

            using (var connection = GetSqlConnection())
            {
                // Dapper's callback runs for every row during this call because results are
                // buffered by default. The list is filled through the closure, and the enumerable
                // Dapper returns is not used.
                connection.Query<Resource, MonitorAgent, Category, Application, Resource>(procedureName, (r, s, c, a) =>
                {
                    // A new ResourceId starts a new resource. Further rows for the same id only
                    // enrich the object already in the list.
                    if (current == null || current.ResourceId != r.ResourceId)
                    {
                        resources.Add(r);

                        current = r;
                    }

                    // A later row's non-null part replaces an earlier one, so the last matching
                    // row wins for each related object.
                    if (s != null)  // Left join
                        current.MonitorAgent = s;

                    if (c != null) // Left join
                        current.Category = c;

                    if (a != null) // Left join
                        current.Application = a;

                    return current;
                }, p, splitOn: "MonitorAgentId,CategoryId,ApplicationId", commandType: CommandType.StoredProcedure);
                return resources;
            }
        }
        
        /// <summary>
        /// Same folding rules as Query, applied to ResourceExcluded rows. It carries the same
        /// requirement that rows for one resource are adjacent.
        /// </summary>
        private List<ResourceExcluded> Query_Excluded(DynamicParameters p, string procedureName)
        {
            ResourceExcluded current = null;
            var resources = new List<ResourceExcluded>();

            using (var connection = GetSqlConnection())
            {
                connection.Query<ResourceExcluded, MonitorAgent, Category, Application, ResourceExcluded>(procedureName, (r, ma, c, a) =>
                {
                    if (current == null || current.ResourceId != r.ResourceId)
                    {
                        resources.Add(r);

                        current = r;
                    }

                    if (ma != null)  // Left join
                        current.MonitorAgent = ma;

                    if (c != null) // Left join
                        current.Category = c;

                    if (a != null) // Left join
                        current.Application = a;

                    return current;
                }, p, splitOn: "MonitorAgentId,CategoryId,ApplicationId", commandType: CommandType.StoredProcedure);
                return resources;
            }
        }

        /// <summary>
        /// Adds a fifth split on AutoHealingId. A resource with n auto healings arrives as n joined
        /// rows and ends with n list entries.
        /// </summary>
        protected List<Resource> QueryWithAutoHealing(DynamicParameters p, string procedureName)
        {
            Resource current = null;
            var resources = new List<Resource>();

            using (var connection = GetSqlConnection())
            {
                connection.Query<Resource, MonitorAgent, Category, Application, AutoHealing, Resource>(procedureName, (r, ma, c, a, ah) =>
                {
                    if (current == null || current.ResourceId != r.ResourceId)
                    {
                        resources.Add(r);

                        current = r;

                        // The list is created only when a resource first appears. This is why
                        // resources from this mapper never have a null AutoHealings. For example,
                        // rows (R1,AH1), (R1,AH2), (R2,no match) give R1 with two entries and R2
                        // with an empty list.
                        current.AutoHealings = new List<AutoHealing>();
                    }

                    if (ma != null)  // Left join
                        current.MonitorAgent = ma;

                    if (c != null) // Left join
                        current.Category = c;

                    if (a != null) // Left join
                        current.Application = a;

                    // Entries are added once per row, so a procedure that repeats an auto healing
                    // across rows would put it in the list twice.
                    if (ah != null) // Left join
                        current.AutoHealings.Add(ah);

                    return current;
                }, p, splitOn: "MonitorAgentId,CategoryId,ApplicationId,AutoHealingId", commandType: CommandType.StoredProcedure);
                return resources;
            }
        }

        /// <summary>
        ///     Helper method to Delete AutoHealings that exists in dbase but is deleted in Resource
        /// </summary>
        private void DeleteAutoHealingsInResource(Resource resource, List<AutoHealing> oldAutoHealings, Guid correlationId)
        {
            // Null means the auto healings were not loaded (SelectById), so the stored ones stay.
            if (resource.AutoHealings == null)
                return;

            // Keeps only stored auto healings whose id is absent from the resource, compared by id
            // alone. New entries without an id never match, so they are never deleted here.
            var autoHealingsInDatabaseThatShouldBeDeleted = oldAutoHealings.Except(resource.AutoHealings, new AutoHealing_Id_Comparer()).ToList();

            // The helper gets its own data access instance, built from the same connection string
            // and user as this one.
            var _autoHealings = new AutoHealings(this.connectionString, this.currentUser);

            // An empty but non-null AutoHealings on the resource makes every stored auto healing a
            // candidate, so all of them are deleted.
            foreach (var ah in autoHealingsInDatabaseThatShouldBeDeleted)
            {
                // Existing Auto healings are deleted WITHOUT affecting the status of the TransactionScope.
                _autoHealings.WithoutTransaction_Delete(ah, correlationId);
            }
        }

        /// <summary>
        ///     Helper method to Insert/Update AutoHealings that exists in UI but maybe not in dbase
        /// </summary>
        private void InsertOrUpdateAutoHealingsInResource(Resource resource, Guid correlationId)
        {
            // Nothing to write when the list is null or empty. An empty list has already removed
            // all stored entries in DeleteAutoHealingsInResource.
            if (resource.AutoHealings == null || (resource.AutoHealings != null && resource.AutoHealings.Count == 0)) return;

            var _autoHealings = new AutoHealings(this.connectionString, this.currentUser);

            foreach (var ah in resource.AutoHealings)
            {
                // A null id marks an entry that is not stored yet, so it is inserted; any entry
                // with an id is updated in place.
                if (ah.AutoHealingId != null)
                {
                    // Existing Auto healings are updated WITHOUT affecting the status of the TransactionScope.
                    _autoHealings.WithoutTransaction_Update(ah, correlationId);
                }
                else
                {
                    // New Auto healings are inserted WITHOUT affecting the status of the TransactionScope.
                    _autoHealings.WithoutTransaction_Insert(ah, correlationId);
                }
            }
        }

        /// <summary>
        /// One shared logger under the name "Resources", used by the bulk methods to record row
        /// counts.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger("Resources");
    }
}
