/*
 * Reads and writes monitor views. Reads either build text SQL through QueryBuilder or call stored
 * procedures, and come back as flat rows, status rows, or full object graphs that Query stitches
 * together from joined rows. Insert and Update run inside a TransactionScope and write the view
 * row and each linked set under one sequential correlation GUID: roles and permissions, customized
 * columns, monitor agents, alarms, categories, applications, resources, excluded resources and
 * integrations. Update first reads the old roles, alarms, columns and agents. It then removes
 * links that are no longer present, updates the view row, and inserts or updates the rest. Helper
 * DAL objects are created per call with the same connection string and current user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using Dapper;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Helpers;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Monitor-view data access built on Base.MessageViews. It calls GetSqlConnection, Execute,
    /// Count, CountRawQuery and the role and permission helpers, none of which are declared in this
    /// class.
    /// </summary>
    public class MonitorViews : Base.MessageViews
    {
        public MonitorViews(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }


        /// <summary>
        /// Builds a filtered, ordered and paged SELECT for ConfigItemTypes.MonitorViews through
        /// QueryBuilder and runs it as text. The rows are mapped flat, so Alarms, Resources, Roles
        /// and MonitorAgents are not filled in as they are by Query.
        /// </summary>
        public List<MonitorView> Select(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {

            QueryBuilder query = new QueryBuilder(currentUser);

            query.Select(ConfigItemTypes.MonitorViews, select, queryWhere, limitResult);

            // The catch only rethrows with a bare throw, which keeps the original stack trace, so
            // exceptions from the query reach the caller unchanged.
            try
            {
                return QueryRaw(query.ToString(), query.Parameters, select);
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the built SQL text with a 300-second command timeout and materializes the rows
        /// before the connection is disposed.
        /// </summary>
        private List<MonitorView> QueryRaw(string sql, DynamicParameters p, ItemSelect select)
        {
            using (var conn = GetSqlConnection())
            {
                return conn
                        .Query<MonitorView>(sql, p, commandTimeout: 300, commandType: CommandType.Text)
                        .ToList();
            }

        }


        /// <summary>
        /// Uses the same QueryBuilder filters as Select but asks for a count, so a caller can pair
        /// it with Select to compute page totals.
        /// </summary>
        public int Count(List<IQueryWhere> queryWhere)
        {

            QueryBuilder query = new QueryBuilder(currentUser);

            query.Count(ConfigItemTypes.MonitorViews, queryWhere);

            try
            {
                return CountRawQuery(query.ToString(), query.Parameters);
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns every monitor view as a full graph through Query. includeDeleted is the only
        /// argument the procedure receives.
        /// </summary>
        public IEnumerable<MonitorView> SelectAll(bool includeDeleted)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);

            return Query(parameters, "cnfg_MonitorViews_SelectAll");
        }

        public IEnumerable<MonitorView> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", int? statusCode = null, int? integrationId = null, string orderBy = null)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);

            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@s", filter);
            }

            if (statusCode.HasValue)
            {
                parameters.Add("@statusCode", statusCode.Value);
            }

            if (integrationId.HasValue)
            {
                parameters.Add("@integrationId", integrationId.Value);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                parameters.Add("@orderBy", orderBy);
            }

            return Query(parameters, "cnfg_MonitorViews_SelectAll");
        }

        /// <summary>
        /// Builds its filter parameters exactly as the paged SelectAll does, minus paging and
        /// ordering, so a total counted here matches the same filtered list.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "", int? statusCode = null, int? integrationId = null)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@s", filter);
            }

            if (statusCode.HasValue)
            {
                parameters.Add("@statusCode", statusCode.Value);
            }

            if (integrationId.HasValue)
            {
                parameters.Add("@integrationId", integrationId.Value);
            }

            return Count(parameters, "cnfg_MonitorViews_CountAll");
        }

        /// <summary>
        /// Returns flat MonitorStatus rows. No graph stitching happens, unlike the MonitorView
        /// reads.
        /// </summary>
        public List<MonitorStatus> SelectStatusAll(bool includeDeleted)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);

            return QueryStatus(parameters, "cnfg_MonitorViews_Status_SelectAll");
        }

        /// <summary>
        /// Sends the role ids as a table-valued parameter named roleIds, built by IdArrayTableType,
        /// rather than as one scalar per id.
        /// </summary>
        public List<MonitorStatus> SelectStatusByRoles(List<int> roleIds)
        {
            DynamicParameters parameters = new DynamicParameters();

            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");

            return QueryStatus(parameters, "cnfg_MonitorViews_Status_SelectByRoles");
        }


        /// <summary>
        /// Calls the recurrence procedure with no parameters and materializes the stitched graph
        /// into a list.
        /// </summary>
        public List<MonitorView> SelectByRecurrence()
        {
            DynamicParameters parameters = new DynamicParameters();
            return Query(parameters, "cnfg_MonitorViews_SelectByAlarmRecurrence").ToList();
        }


        /// <summary>
        /// Passing true to Obsolete makes any call to this method a compile error. If it were
        /// reached, a null id would throw on .Value.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public MonitorView SelectByKey(int? monitorViewId)
        {
            return SelectById(monitorViewId.Value);
        }

        public MonitorView SelectById(int monitorViewId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@messageViewId", monitorViewId);

            return Query(parameters, "cnfg_MonitorViews_SelectByKey").SingleOrDefault();
        }

        /// <summary>
        /// Looks a view up by name through Query. SingleOrDefault returns null when nothing matches
        /// and throws if more than one view comes back.
        /// </summary>
        public MonitorView SelectByName(string name)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@name", name);

            return Query(parameters, "cnfg_MonitorViews_SelectByName").SingleOrDefault();
        }

        /// <summary>
        /// Creates a view and all its links in one TransactionScope, all sharing a single
        /// correlation GUID. The view row goes in first, because every later step needs its new
        /// MonitorViewId. Passing null as the old state to each helper makes it treat every item as
        /// new. If any step throws, Complete is never reached, so disposing the scope rolls all the
        /// writes back.
        /// </summary>
        public MonitorView Insert(MonitorView monitorView)
        {
            Guid correlationId = (Guid)SequentialGuid.NewSequentialGuid();

            DynamicParameters insertParameters = CreateDefaultInsertUpdateParameters(monitorView, correlationId);
            DisplayFields displayFieldsDAL = new DisplayFields(connectionString, currentUser);
            MonitorAgents monitorAgentDAL = new MonitorAgents(connectionString, currentUser);
            Roles rolesDAL = new Roles(connectionString, currentUser);
            Permissions permissionsDAL = new Permissions(connectionString, currentUser);

            MonitorView monitorViewInserted;

            // Required joins an ambient transaction if the caller already has one; otherwise it
            // starts a new one.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                //Insert message View
                MonitorView messageViewInserted = Query(insertParameters, "cnfg_MonitorViews_Insert").SingleOrDefault();
                // Copies the generated id onto the caller's object, because every later helper
                // reads monitorView.MonitorViewId. If the insert procedure returns no row,
                // messageViewInserted is null and this line throws.
                monitorView.MonitorViewId = messageViewInserted.MonitorViewId;

                //Roles and Permissions
                InsertOrUpdateRolesAndPermissions(monitorView, null, rolesDAL, permissionsDAL, correlationId);

                //CustomizedColumns
                displayFieldsDAL.WithoutTransaction_InsertOrUpdateCustomizedColumnsInMessageView(monitorView.MonitorViewId.Value,
                    monitorView.CustomizedColumns,
                    oldCustomizedColumns: null,
                    correlationId: correlationId);

                //Monitor Agents
                monitorAgentDAL.WithoutTransaction_InsertOrUpdateMonitorAgentsInMonitorView(monitorView.MonitorViewId.Value, monitorView.MonitorAgents, null, correlationId);


                //Categories, Applications, Alarms, Resources
                InsertCategoriesInMonitorView(monitorView);
                InsertApplicationsInMonitorView(monitorView);
                InsertOrUpdateAlarmsInMonitorView(monitorView, null, correlationId);
                InsertResourcesInMonitorView(monitorView);
                InsertResourcesExcludedFromMonitorView(monitorView);
                InsertIntegrationsInMonitorView(monitorView);

                // Re-reads inside the scope so the returned graph reflects what was just written,
                // including data the procedures may set.
                monitorViewInserted = SelectById(messageViewInserted.MonitorViewId.Value);

                // Marks the scope for commit. The actual commit happens when the using block
                // disposes it.
                scope.Complete();

            }

            return monitorViewInserted;


        }

        /// <summary>
        /// Replaces a view's links in a fixed order inside one TransactionScope. Old roles, alarms,
        /// columns and agents are read first, because both the delete step and the insert-or-update
        /// step compare against them. Deletes run before the view row is updated, and inserts or
        /// updates run after it. Categories, applications, resources, exclusions and integrations
        /// are only inserted here; they have no delete step in this method.
        /// </summary>
        public MonitorView Update(MonitorView monitorView)
        {
            Alarms alarmDAL = new Alarms(connectionString, currentUser);
            DisplayFields displayFieldsDAL = new DisplayFields(connectionString, currentUser);
            MonitorAgents monitorAgentDAL = new MonitorAgents(connectionString, currentUser);
            Roles rolesDAL = new Roles(connectionString, currentUser);
            Permissions permissionsDAL = new Permissions(connectionString, currentUser);
            Guid correlationId = (Guid)SequentialGuid.NewSequentialGuid();

            // Starts from the same parameter set that Insert uses, then adds the identity and the
            // active and deleted flags, which only the update procedure takes.
            DynamicParameters p = CreateDefaultInsertUpdateParameters(monitorView, correlationId);
            p.Add("@messageViewId", monitorView.MonitorViewId);
            p.Add("@isActive", monitorView.IsActive);
            p.Add("@isDeleted", monitorView.IsDeleted);

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                //Roles and Permissions
                List<Role> oldRoles = SelectRoles(monitorView, rolesDAL, permissionsDAL);

                //Alarms
                List<Alarm> oldAlarms = alarmDAL.SelectForMonitorView(monitorView.MonitorViewId.Value);

                //CustomizedColumns
                List<DisplayField> oldCustomizedColumns = displayFieldsDAL.SelectForMessageView(monitorView.MonitorViewId.Value);

                //Monitor Agent
                List<MonitorAgent> oldMonitorAgents = monitorAgentDAL.SelectByMonitorViewId(monitorView.MonitorViewId.Value, true);

                //Delete Roles and Perissions
                DeleteRolesAndPermissions(monitorView, oldRoles, rolesDAL, permissionsDAL, correlationId);

                //Delete Alarms
                DeleteAlarmsInMonitorView(monitorView, oldAlarms, correlationId);

                //CustomizedColumns
                displayFieldsDAL.WithoutTransaction_DeleteCustomizedColumnsInMessageView(monitorView.MonitorViewId.Value, monitorView.CustomizedColumns, oldCustomizedColumns, correlationId);

                //Monitor Agents
                monitorAgentDAL.WithoutTransaction_DeleteMonitorAgentsInMonitorView(monitorView.MonitorViewId.Value, monitorView.MonitorAgents, oldMonitorAgents, correlationId);

                //Update
                Query(p, "cnfg_MonitorViews_Update").SingleOrDefault();

                //Roles and Permissions
                InsertOrUpdateRolesAndPermissions(monitorView, oldRoles, rolesDAL, permissionsDAL, correlationId);

                //Alarms
                InsertOrUpdateAlarmsInMonitorView(monitorView, oldAlarms, correlationId);

                //CustomizedColumns
                displayFieldsDAL.WithoutTransaction_InsertOrUpdateCustomizedColumnsInMessageView(monitorView.MonitorViewId.Value, monitorView.CustomizedColumns, oldCustomizedColumns, correlationId);

                //Monitor Agents
                monitorAgentDAL.WithoutTransaction_InsertOrUpdateMonitorAgentsInMonitorView(monitorView.MonitorViewId.Value, monitorView.MonitorAgents, oldMonitorAgents, correlationId);

                //Categories, Applications, Resources
                InsertCategoriesInMonitorView(monitorView);
                InsertApplicationsInMonitorView(monitorView);
                InsertResourcesInMonitorView(monitorView);
                InsertResourcesExcludedFromMonitorView(monitorView);
                InsertIntegrationsInMonitorView(monitorView);

                scope.Complete();

            }

            // Runs after the scope is disposed, so it reads the committed state outside the
            // transaction.
            return SelectById(monitorView.MonitorViewId.Value);

        }

        /// <summary>
        /// Marks the view deleted with a correlation id chosen by the caller, so the caller can
        /// group this write with other writes. No scope is opened here.
        /// </summary>
        public void Delete(MonitorView monitorView, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@monitorViewId", monitorView.MonitorViewId);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            Execute(parameters, "cnfg_MonitorViews_Delete");
        }

        /// <summary>
        /// Mirror of Delete that undoes the deletion, with the same parameters.
        /// </summary>
        public void Restore(MonitorView monitorView, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@monitorViewId", monitorView.MonitorViewId);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            Execute(parameters, "cnfg_MonitorViews_Restore");
        }

        public IEnumerable<MonitorView> SelectLightByRoles(List<int> roleIds, int numberOfItems, int page, string filter = "", List<int> statusCodes = null, List<int> integrationIds = null, string orderBy = null)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);

            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");

            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@filter", filter);
            }

            IntArrayTableType.AddIntTable(parameters, statusCodes, "statusCodes");
            IdArrayTableType.AddIdTable(parameters, integrationIds, "integrationIds");

            if (!string.IsNullOrEmpty(orderBy))
            {
                parameters.Add("@orderBy", orderBy);
            }

            return QueryLight(parameters, "cnfg_MonitorViews_SelectLightByRoles");
        }

        /// <summary>
        /// Updates only the first alarm in monitorView.Alarms. First throws if the list is empty,
        /// and .Value throws if that alarm or the view has no id.
        /// </summary>
        public void UpdateAlarmPlugin(MonitorView monitorView, Guid correlationId)
        {
            Alarm alarm = monitorView.Alarms.First();

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@alarmId", alarm.AlarmId.Value);
            parameters.Add("@messageViewId", monitorView.MonitorViewId.Value);
            parameters.Add("@specificOptions", alarm.SpecificOptions);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            Execute(parameters, "cnfg_AlarmsInMessageViews_UpdatePlugin");
        }

        /// <summary>
        /// Flat lookup of the views that reference an alarm. The alarm must carry an AlarmId, or
        /// .Value throws.
        /// </summary>
        public List<MonitorView> SelectLightByAlarm(Alarm alarm)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@alarmId", alarm.AlarmId.Value);

            return QueryLight(parameters, "cnfg_MonitorViews_SelectLigthByAlarmId").ToList();
        }

        /// <summary>
        /// Flat lookup of the views that reference a resource. The resource must carry a
        /// ResourceId.
        /// </summary>
        public List<MonitorView> SelectLightByResource(Resource resource)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@resourceId", resource.ResourceId.Value);

            return QueryLight(parameters, "cnfg_MonitorViews_SelectLigthByResourceId").ToList();
        }

        /// <summary>
        /// Counts with the same role, filter, status and integration parameters as
        /// SelectLightByRoles, minus paging and ordering.
        /// </summary>
        public int CountByRoles(List<int> roleIds, string filter = "", List<int> statusCodes = null, List<int> integrationIds = null)
        {
            DynamicParameters parameters = new DynamicParameters();

            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");

            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@filter", filter);
            }

            IntArrayTableType.AddIntTable(parameters, statusCodes, "statusCodes");
            IdArrayTableType.AddIdTable(parameters, integrationIds, "integrationIds");

            return Count(parameters, "cnfg_MonitorViews_CountByRoles");
        }

        /// <summary>
        /// Returns full graphs through Query for the views linked to one resource.
        /// </summary>
        public IEnumerable<MonitorView> SelectByResource(int resourceId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@resourceId", resourceId);

            return Query(parameters, "cnfg_MonitorViews_SelectByResource");
        }

        /// <summary>
        /// Removes one resource link for the current user. Unlike most writes here, it sends no
        /// correlation id.
        /// </summary>
        public void DeleteResource(int messageViewId, int resourceId)
        {
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@resourceId", resourceId);
            parameters.Add("@messageViewId", messageViewId);
            parameters.Add("@domainUser", currentUser);

            Execute(parameters, "cnfg_ResourcesInMessageViews_DeleteByResourceIdAndMessageViewId");
        }

        /// <summary>
        /// Records a single exclusion with the same parameters
        /// InsertResourcesExcludedFromMonitorView sends per item.
        /// </summary>
        public void ExcludeResource(int messageViewId, ResourceExcluded resourceToExclude)
        {
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@resourceId", resourceToExclude.ResourceId);
            parameters.Add("@messageViewId", messageViewId);
            parameters.Add("@excludeNote", resourceToExclude.ExcludeNote);

            // DateTime2 is set only when a date is present. With no date, an explicit null is
            // sent, so the parameter is still supplied.
            if (resourceToExclude.ExcludeUntilDateTime.HasValue)
            {
                parameters.Add("@excludeUntilDateTime", resourceToExclude.ExcludeUntilDateTime, dbType: DbType.DateTime2);
            }
            else
            {
                parameters.Add("@excludeUntilDateTime", null);
            }

            parameters.Add("@domainUser", currentUser);

            Execute(parameters, "cnfg_ResourcesExcludedFromMessageViews_Insert");
        }

        /// <summary>
        /// Deletes the links for alarms present before but missing now. The two lists are compared
        /// by AlarmId through Alarm_Id_Comparer. For example, old ids {1,2,3} and new ids {2,4}
        /// delete the links for 1 and 3. A null new list counts as empty, so every old alarm link
        /// is removed. ToList materializes the difference before the loop runs.
        /// </summary>
        private void DeleteAlarmsInMonitorView(MonitorView monitorView, List<Alarm> oldAlarms, Guid correlationId)
        {
            foreach (Alarm oldAlarm in oldAlarms.Except(monitorView.Alarms ?? Enumerable.Empty<Alarm>(), new Alarm_Id_Comparer()).ToList())
            {

                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@alarmId", oldAlarm.AlarmId.Value);
                parameters.Add("@messageViewId", monitorView.MonitorViewId.Value);
                parameters.Add("@domainUser", currentUser);
                parameters.Add("@correlationId", correlationId);

                Execute(parameters, "cnfg_AlarmsInMessageViews_Delete");
            }
        }


        ///Internal - Querys

        private IEnumerable<MonitorView> QueryLight(DynamicParameters p, string procedureName)
        {
            // Flat mapping with no child collections. Dapper buffers results by default, so the
            // rows are fully read before the connection is disposed.
            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<MonitorView>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Rebuilds view graphs from joined rows. Each row is split into nine objects, and the
        /// current view, role and resource persist across rows. A new view starts whenever
        /// MonitorViewId changes, so a view's rows must be contiguous, or the same view is added
        /// more than once. Agents, applications and categories attach to the latest new resource,
        /// and users attach to the latest new role.
        /// </summary>
        private IEnumerable<MonitorView> Query(DynamicParameters p, string procedureName)
        {
            // These locals are shared by every call of the mapping lambda and carry state from one
            // row to the next.
            MonitorView monitorViewCurrent = null;
            Role roleCurrent = null;
            Resource resourceCurrent = null;

            List<MonitorView> monitorViews = new List<MonitorView>();
            using (SqlConnection conn = GetSqlConnection())
            {
                // splitOn marks where each object's columns begin, in the order of the generic
                // types. MonitorAgentId appears twice: first for the view-level agent s, then for
                // the resource's own agent so.
                conn.Query<MonitorView, MonitorAgent, Alarm, Resource, MonitorAgent, Application, Category, Role, User, MonitorView>(
                    procedureName,
                    (mv, s, a, re, so, ap, ca, r, u) =>
                    {
                        // On a view boundary, the child lists are reset and the current role and
                        // resource are cleared, so the next rows cannot attach children to the
                        // previous view's items.
                        if (monitorViewCurrent == null || monitorViewCurrent.MonitorViewId != mv.MonitorViewId)
                        {
                            monitorViewCurrent = mv;
                            monitorViewCurrent.Alarms = new List<Alarm>();
                            monitorViewCurrent.Resources = new List<Resource>();
                            monitorViewCurrent.Roles = new List<Role>();
                            monitorViewCurrent.MonitorAgents = new List<MonitorAgent>();

                            monitorViews.Add(monitorViewCurrent);

                            roleCurrent = null;
                            resourceCurrent = null;
                        }

                        // The joins multiply rows. A view with 2 alarms and 3 resources can
                        // produce 6 rows, each repeating an alarm, so every collection is
                        // de-duplicated by id.
                        if (s != null && !monitorViewCurrent.MonitorAgents.Any(source => source.MonitorAgentId == s.MonitorAgentId))
                        {
                            monitorViewCurrent.MonitorAgents.Add(s);
                        }

                        if (a != null && !monitorViewCurrent.Alarms.Any(c => c.AlarmId == a.AlarmId))
                        {
                            monitorViewCurrent.Alarms.Add(a);
                        }

                        if (re != null && !monitorViewCurrent.Resources.Any(c => c.ResourceId == re.ResourceId))
                        {
                            // resourceCurrent moves only when a new resource is added. A row
                            // repeating an earlier resource leaves it pointing at the last new
                            // one.
                            resourceCurrent = re;
                            monitorViewCurrent.Resources.Add(re);
                        }

                        // Only the first non-null agent, application or category seen for a
                        // resource is kept. If one of these arrives before any resource in the
                        // current view, resourceCurrent is null and this line throws.
                        if (so != null && resourceCurrent.MonitorAgent == null)
                        {
                            resourceCurrent.MonitorAgent = so;
                        }

                        if (ap != null && resourceCurrent.Application == null)
                        {
                            resourceCurrent.Application = ap;
                        }

                        if (ca != null && resourceCurrent.Category == null)
                        {
                            resourceCurrent.Category = ca;
                        }

                        if (r != null && !monitorViewCurrent.Roles.Any(c => c.RoleId == r.RoleId))
                        {
                            roleCurrent = r;
                            // Each newly seen role gets a fresh Users collection, replacing
                            // whatever the mapper produced.
                            roleCurrent.Users = new System.Collections.ObjectModel.Collection<User>();
                            monitorViewCurrent.Roles.Add(r);
                        }

                        // Users attach to roleCurrent, which is null until a role has appeared in
                        // this view.
                        if (u != null && roleCurrent.Users.All(u2 => u2.UserId != u.UserId))
                        {
                            roleCurrent.Users.Add(u);
                        }

                        return monitorViewCurrent;
                    },
                    p,
                    splitOn: "MonitorAgentId,AlarmId,ResourceId,MonitorAgentId,ApplicationId,CategoryId,RoleId,UserId",
                    commandType: CommandType.StoredProcedure);
            }

            // The lambda's return value is ignored. The list built during mapping is the result.
            return monitorViews;
        }

        /// <summary>
        /// A null or empty alarm list returns early, so on Update no alarm is inserted or updated;
        /// removals were already made by DeleteAlarmsInMonitorView. A null oldAlarms becomes empty,
        /// which sends every alarm to the insert procedure, as Insert needs.
        /// </summary>
        private void InsertOrUpdateAlarmsInMonitorView(MonitorView monitorView, List<Alarm> oldAlarms, Guid correlationId)
        {
            if (monitorView.Alarms == null || monitorView.Alarms.Count == 0)
            {
                return;
            }

            if (oldAlarms == null)
            {
                oldAlarms = new List<Alarm>();
            }

            foreach (Alarm a in monitorView.Alarms)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@alarmId", a.AlarmId);
                parameters.Add("@messageViewId", monitorView.MonitorViewId);
                parameters.Add("@domainUser", currentUser);
                parameters.Add("@correlationId", correlationId);

                parameters.Add("@Specificoptions", a.SpecificOptions);

                // When a specific stylesheet is set, its StylesheetId must have a value, or .Value
                // throws.
                if (a.SpecificStylesheet != null)
                {
                    parameters.Add("@SpecificstylesheetId", a.SpecificStylesheet.StylesheetId.Value);
                }
                else
                {
                    parameters.Add("@SpecificstylesheetId", null);
                }

                // The four interval ids are sent only when recurrence is allowed and a Recurrence
                // object exists. For example, AllowRecurrence true with Recurrence null sends
                // @allowRecurrence false and four nulls.
                if (a.AllowRecurrence && a.Recurrence != null)
                {
                    parameters.Add("@allowRecurrence", true);
                    if (a.Recurrence.WarningTimeInterval != null)
                    {
                        parameters.Add("@warningTimeIntervalId", a.Recurrence.WarningTimeInterval.TimeIntervalId);
                    }
                    else
                    {
                        parameters.Add("@warningTimeIntervalId", null);
                    }

                    if (a.Recurrence.ErrorTimeInterval != null)
                    {
                        parameters.Add("@errorTimeIntervalId", a.Recurrence.ErrorTimeInterval.TimeIntervalId);
                    }
                    else
                    {
                        parameters.Add("@errorTimeIntervalId", null);
                    }

                    if (a.Recurrence.UnavailableTimeInterval != null)
                    {
                        parameters.Add("@unavailableTimeIntervalId", a.Recurrence.UnavailableTimeInterval.TimeIntervalId);
                    }
                    else
                    {
                        parameters.Add("@unavailableTimeIntervalId", null);
                    }

                    if (a.Recurrence.ConnectionErrorTimeInterval != null)
                    {
                        parameters.Add("@connectionErrorTimeIntervalId", a.Recurrence.ConnectionErrorTimeInterval.TimeIntervalId);
                    }
                    else
                    {
                        parameters.Add("@connectionErrorTimeIntervalId", null);
                    }
                }
                else
                {
                    parameters.Add("@allowRecurrence", false);
                    parameters.Add("@warningTimeIntervalId", null);
                    parameters.Add("@errorTimeIntervalId", null);
                    parameters.Add("@unavailableTimeIntervalId", null);
                    parameters.Add("@connectionErrorTimeIntervalId", null);
                }


                // Sent explicitly as Int32.
                parameters.Add("@alarmTriggerType", a.AlarmTriggerType, DbType.Int32);

                // Membership is checked by AlarmId through Alarm_Id_Comparer, which decides
                // between the update and insert procedures.
                if (oldAlarms.Contains(a, new Alarm_Id_Comparer()))
                {
                    Execute(parameters, "cnfg_AlarmsInMessageViews_Update");
                }
                else
                {
                    Execute(parameters, "cnfg_AlarmsInMessageViews_Insert");
                }

            }
        }

        /// <summary>
        /// Calls the insert procedure for every resource on the view. No comparison with existing
        /// links is made here.
        /// </summary>
        private void InsertResourcesInMonitorView(MonitorView monitorView)
        {
            if (monitorView.Resources == null || monitorView.Resources.Count == 0)
            {
                return;
            }

            foreach (Resource r in monitorView.Resources)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@resourceId", r.ResourceId);
                parameters.Add("@messageViewId", monitorView.MonitorViewId);
                parameters.Add("@domainUser", currentUser);

                Execute(parameters, "cnfg_ResourcesInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Same per-item insert for excluded resources. The note and the optional end date travel
        /// with each one.
        /// </summary>
        private void InsertResourcesExcludedFromMonitorView(MonitorView monitorView)
        {
            if (monitorView.ExcludedResources == null || monitorView.ExcludedResources.Count == 0)
            {
                return;
            }

            foreach (ResourceExcluded r in monitorView.ExcludedResources)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@resourceId", r.ResourceId);
                parameters.Add("@messageViewId", monitorView.MonitorViewId);
                parameters.Add("@excludeNote", r.ExcludeNote);

                // As in ExcludeResource, DateTime2 is set only when a date exists. Otherwise an
                // explicit null is sent.
                if (r.ExcludeUntilDateTime.HasValue)
                {
                    parameters.Add("@excludeUntilDateTime", r.ExcludeUntilDateTime, dbType: DbType.DateTime2);
                }
                else
                {
                    parameters.Add("@excludeUntilDateTime", null);
                }
                parameters.Add("@domainUser", currentUser);

                Execute(parameters, "cnfg_ResourcesExcludedFromMessageViews_Insert");
            }
        }

        /// <summary>
        /// Calls the category insert procedure once per category. A null or empty list does
        /// nothing.
        /// </summary>
        private void InsertCategoriesInMonitorView(MonitorView monitorView)
        {
            if (monitorView.Categories == null || monitorView.Categories.Count == 0)
            {
                return;
            }

            foreach (Category c in monitorView.Categories)
            {
                DynamicParameters parameters = new DynamicParameters();

                parameters.Add("@categoryId", c.CategoryId);
                parameters.Add("@messageViewId", monitorView.MonitorViewId);
                parameters.Add("@domainUser", currentUser);

                Execute(parameters, "cnfg_CategoriesInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Calls the application insert procedure once per application. A null or empty list does
        /// nothing.
        /// </summary>
        private void InsertApplicationsInMonitorView(MonitorView monitorView)
        {
            if (monitorView.Applications == null || monitorView.Applications.Count == 0)
            {
                return;
            }

            foreach (Application a in monitorView.Applications)
            {
                DynamicParameters parameters = new DynamicParameters();

                parameters.Add("@applicationId", a.ApplicationId);
                parameters.Add("@messageViewId", monitorView.MonitorViewId);
                parameters.Add("@domainUser", currentUser);

                Execute(parameters, "cnfg_ApplicationsInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Only null is checked here. An empty list simply runs the loop zero times.
        /// </summary>
        private void InsertIntegrationsInMonitorView(MonitorView monitorView)
        {
            if (monitorView.Integrations == null)
            {
                return;
            }

            foreach (Integration i in monitorView.Integrations)
            {
                DynamicParameters parameters = new DynamicParameters();

                parameters.Add("@integrationId", i.IntegrationId);
                parameters.Add("@messageViewId", monitorView.MonitorViewId);
                parameters.Add("@domainUser", currentUser);

                Execute(parameters, "cnfg_IntegrationsInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Builds the parameters shared by the insert and update procedures. ShowCustomizedColumns
        /// is sent as a byte.
        /// </summary>
        private DynamicParameters CreateDefaultInsertUpdateParameters(MonitorView monitorView, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@name", monitorView.Name);
            parameters.Add("@description", monitorView.Description);
            parameters.Add("@webSite", monitorView.WebSite);
            parameters.Add("@showCustomizedColumns", (byte)monitorView.ShowCustomizedColumns);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            // Only the DisplayColumnsOnDisplayFieldConfiguration mode sends a configuration id. In
            // that mode CustomizedColumnsDisplayFieldConfiguration must be set, or this line
            // throws. Every other mode sends null.
            if (monitorView.ShowCustomizedColumns == CustomizedColumsConfigurationType.DisplayColumnsOnDisplayFieldConfiguration)
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", monitorView.CustomizedColumnsDisplayFieldConfiguration.DisplayFieldConfigurationId);
            }
            else
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", null);
            }

            return parameters;
        }

        /// <summary>
        /// Runs a status procedure and materializes the flat rows into a list before the connection
        /// closes.
        /// </summary>
        private List<MonitorStatus> QueryStatus(DynamicParameters p, string procedureName)
        {
            using (SqlConnection conn = GetSqlConnection())
            {
                return conn
                        .Query<MonitorStatus>(procedureName, p, commandType: CommandType.StoredProcedure)
                        .ToList();
            }
        }


    }
}
