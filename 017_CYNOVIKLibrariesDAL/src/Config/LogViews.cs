/*
 * Reads and writes log view configurations through stored procedures with Dapper, using the
 * MessageViews base class for the connection, the current user and the Execute, Count and
 * GetSqlConnection helpers. Reads go through Query, which turns a joined row set back into LogView
 * objects with their linked endpoints, integrations, message types, roles with users, services,
 * systems, log agents and time interval config, or through QueryLight for the bare view rows.
 * Insert and Update make all their writes inside one TransactionScope, then reload the saved view
 * with SelectById. Update first reads the stored child rows so the delete and insert-or-update
 * helpers can compare them with the incoming object.
 */
namespace CYNOVIK.Libraries.DAL.Config
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Transactions;
    using Dapper;
    using VALRITO.Libraries.Common.Generic;
    using Model.Config;
    using TableTypes;

    public class LogViews : CYNOVIK.Libraries.DAL.Base.MessageViews
    {
        public LogViews(string connectionString, string currentUser)
            :base (connectionString, currentUser)
        {            
        }

        /// <summary>
        /// Unpaged form: only the deleted flag is sent, and the result goes through the full Query
        /// mapping, so each view comes back with its linked collections filled.
        /// </summary>
        public List<LogView> SelectAll(bool includeDeleted)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);
            return this.Query(parameters, "cnfg_LogViews_SelectAll");
        }

        /// <summary>
        /// Paged form of the same procedure; numberOfItems and page are always sent, and how they
        /// are interpreted is left to the procedure.
        /// </summary>
        public List<LogView> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);

            // An empty or null filter is left out entirely rather than sent as an empty string;
            // orderBy below is handled the same way.
            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@filter", filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                parameters.Add("@orderBy", orderBy);
            }                        

            return this.Query(parameters, "cnfg_LogViews_SelectAll");
        }

        /// <summary>
        /// Sends the same deleted flag and optional filter as the paged SelectAll, so the count can
        /// be paired with it to work out a page total.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "")
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@filter", filter);
            }

            return this.Count(parameters, "cnfg_LogViews_CountAll");
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any caller that still uses it fails to
        /// compile; a null id would throw InvalidOperationException at .Value.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public LogView SelectByKey(int? logViewId)
        {
            return SelectById(logViewId.Value);
        }

        public LogView SelectById(int logViewId)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@messageViewId", logViewId);
            return this.Query(parameters, "cnfg_LogViews_SelectById").SingleOrDefault();
        }

        /// <summary>
        /// Looks a view up by name through the same full mapping; null when nothing matches, an
        /// exception when more than one view comes back.
        /// </summary>
        public LogView SelectByName(string name)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@messageViewName", name);
            return this.Query(parameters, "cnfg_LogViews_SelectByName").SingleOrDefault();
        }

        [Obsolete("Use Update with correlationId")]
        public LogView Insert(LogView logView)
        {
            // Makes a fresh correlation id so callers of this older signature still get one on
            // every write.
            Guid correlationId = (Guid)VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid();
            return this.Insert(logView, correlationId);
        }

        /// <summary>
        /// Each helper class is created with the same connection string and user and is only used
        /// inside the transaction scope below.
        /// </summary>
        public LogView Insert(LogView logView, Guid correlationId)
        {
            DisplayFields displayFields = new DisplayFields(this.connectionString, this.currentUser);
            FilterGroups filterGroups = new FilterGroups(this.connectionString, this.currentUser);
            LogAgents logAgents = new LogAgents(this.connectionString, this.currentUser);
            Roles roles = new Roles(this.connectionString, this.currentUser);
            Permissions permissions = new Permissions(this.connectionString, this.currentUser);

            // Insert sends only the shared field set; id, active and deleted flags are left to the
            // procedure, unlike Update.
            var parameters = CreateDefaultInsertUpdateParameters(logView, correlationId);

            LogView insertedLogView;
            // Required joins an ambient transaction if one exists or starts a new one; if any call
            // throws before Complete, disposing the scope rolls back every write made inside it.
            using (var scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // If the procedure returns no row, insertedLogView is null and the next line
                // throws, so the scope ends without Complete.
                insertedLogView = this.Query(parameters, "cnfg_LogViews_Insert").SingleOrDefault();
                // The new id is copied onto the incoming object because every child write that
                // follows reads logView.LogViewId to link its rows.
                logView.LogViewId = insertedLogView.LogViewId;
                // Null is passed as the existing-rows list throughout Insert, since a new view has
                // no stored roles, columns, fields, agents or filter groups yet.
                Base.MessageViews.InsertOrUpdateRolesAndPermissions(logView, null, roles, permissions, correlationId);
                displayFields.WithoutTransaction_InsertOrUpdateCustomizedColumnsInMessageView(logView.LogViewId.Value, logView.CustomizedColumns, null, correlationId);
                displayFields.WithoutTransaction_InsertOrUpdateFieldsInLogView(logView.LogViewId.Value, logView.AvailableDisplayFields, null, correlationId);
                logAgents.WithoutTransaction_InsertOrUpdateLogAgentsInLogView(logView.LogViewId.Value, logView.LogAgents, null, correlationId);
                // Runs on both filter collections before any filter group is written and before
                // the group-by rows are stored.
                filterGroups.ClearFilterGroupIdsAndFilterIds(logView.SearchFields);
                filterGroups.ClearFilterGroupIdsAndFilterIds(logView.Restrictions);
                displayFields.WithoutTransaction_LogViewGroupBy_InsertOrUpdate(logView, null, correlationId);
                filterGroups.WithoutTransaction_InsertOrUpdate(logView.LogViewId.Value, RestrictionType.SearchFields, logView.SearchFields, null, correlationId);
                filterGroups.WithoutTransaction_InsertOrUpdate(logView.LogViewId.Value, RestrictionType.Restrictions, logView.Restrictions, null, correlationId);
                // The five link helpers each write one row per linked item with no existing-rows
                // list, and skip their collection when it is null.
                InsertEndPointsInMessageView(logView);
                InsertIntegrationsInMessageView(logView);
                InsertMessageTypesInMessageView(logView);
                InsertServicesInMessageView(logView);
                InsertSystemsInMessageView(logView);
                scope.Complete();
            }

            // Reloads after the scope is disposed, so the returned view reflects what was stored
            // rather than the object that was passed in.
            return SelectById(insertedLogView.LogViewId.Value);
        }        

        [Obsolete("Use Update with correlationId")]
        public LogView Update(LogView logView)
        {
            // Same pattern as the older Insert: a new correlation id for callers that do not
            // supply one.
            Guid correlationId = (Guid)VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid();
            return this.Update(logView, correlationId);
        }

        /// <summary>
        /// Order matters: stored child rows are read first, then the delete helpers compare them
        /// with the incoming object, then the main row is updated, then the insert-or-update
        /// helpers receive the same stored lists.
        /// </summary>
        public LogView Update(LogView logView, Guid correlationId)
        {
            Roles roles = new Roles(this.connectionString, this.currentUser);
            DisplayFields displayFields = new DisplayFields(this.connectionString, this.currentUser);
            SearchFields searchFields = new SearchFields(this.connectionString, this.currentUser);
            FilterGroups filterGroups = new FilterGroups(this.connectionString, this.currentUser);
            LogAgents logAgents = new LogAgents(this.connectionString, this.currentUser);
            Permissions permissions = new Permissions(this.connectionString, this.currentUser);

            // Update starts from the shared field set and adds the key plus the active and deleted
            // flags, which Insert does not send.
            var parameters = CreateDefaultInsertUpdateParameters(logView, correlationId);
            parameters.Add("@messageViewId", logView.LogViewId);
            parameters.Add("@isActive", logView.IsActive);
            parameters.Add("@isDeleted", logView.IsDeleted);
            
            using (var scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // All of these reads happen inside the scope, before anything changes, so they
                // capture the state that the following delete and insert-or-update calls compare
                // against.
                List<Role> deletedRoles = Base.MessageViews.SelectRoles(logView, roles, permissions);
                List<DisplayField> deletedCustomizedColumns = displayFields.SelectForMessageView(logView.LogViewId.Value);
                List<DisplayField> deletedAvailableDisplayFields = displayFields.SelectFieldsForLogView(logView.LogViewId.Value);
                List<DisplayField> deletedGroupByFields = displayFields.SelectLogViewGroupBy(logView.LogViewId.Value);
                // The true argument is passed to the log agent lookup along with the view id; the
                // resulting list is used as the existing set for both agent calls.
                List<LogAgent> deletedLogAgents = logAgents.SelectAllByLogViewId(logView.LogViewId.Value, true);
                // Filter groups are read once and split by RestrictionType, so the search-field
                // and restriction groups are each compared only against their own kind.
                var deletedFilterGroups = filterGroups.SelectByLogView(logView.LogViewId.Value);
                List<FilterGroup> deletedSearchFilterGroups = deletedFilterGroups.Where(fg => fg.RestrictionType == RestrictionType.SearchFields).ToList<FilterGroup>();
                List<FilterGroup> deletedRestrictionFilterGroups = deletedFilterGroups.Where(fg => fg.RestrictionType == RestrictionType.Restrictions).ToList<FilterGroup>();

                // Each delete helper gets the incoming collection and the stored list, so it can
                // work from both when deciding which rows to remove.
                Base.MessageViews.DeleteRolesAndPermissions(logView, deletedRoles, roles, permissions, correlationId);
                displayFields.WithoutTransaction_DeleteCustomizedColumnsInMessageView(logView.LogViewId.Value, logView.CustomizedColumns, deletedCustomizedColumns, correlationId);
                displayFields.WithoutTransaction_DeleteFieldsInLogView(logView.LogViewId.Value, logView.AvailableDisplayFields, deletedAvailableDisplayFields, correlationId);
                displayFields.WithoutTransaction_LogViewGroupBy_Delete(logView, deletedGroupByFields, correlationId);
                logAgents.WithoutTransaction_DeleteLogAgentsInLogView(logView.LogViewId.Value, logView.LogAgents, deletedLogAgents, correlationId);
                filterGroups.WithoutTransaction_Delete(logView.LogViewId.Value, RestrictionType.SearchFields, logView.SearchFields, deletedSearchFilterGroups, correlationId);
                filterGroups.WithoutTransaction_Delete(logView.LogViewId.Value, RestrictionType.Restrictions, logView.Restrictions, deletedRestrictionFilterGroups, correlationId);

                // The returned row is not used; the method's result comes from the SelectById
                // reload after the scope.
                this.Query(parameters, "cnfg_LogViews_Update").SingleOrDefault();
                // The same stored lists passed to the delete helpers are passed again here, so
                // both steps work from the pre-update state.
                Base.MessageViews.InsertOrUpdateRolesAndPermissions(logView, deletedRoles, roles, permissions, correlationId);
                displayFields.WithoutTransaction_InsertOrUpdateCustomizedColumnsInMessageView(logView.LogViewId.Value, logView.CustomizedColumns, deletedCustomizedColumns, correlationId);
                displayFields.WithoutTransaction_InsertOrUpdateFieldsInLogView(logView.LogViewId.Value, logView.AvailableDisplayFields, deletedAvailableDisplayFields, correlationId);
                displayFields.WithoutTransaction_LogViewGroupBy_InsertOrUpdate(logView, deletedGroupByFields, correlationId);
                logAgents.WithoutTransaction_InsertOrUpdateLogAgentsInLogView(logView.LogViewId.Value, logView.LogAgents, deletedLogAgents, correlationId);
                filterGroups.WithoutTransaction_InsertOrUpdate(logView.LogViewId.Value, RestrictionType.SearchFields, logView.SearchFields, deletedSearchFilterGroups, correlationId);
                filterGroups.WithoutTransaction_InsertOrUpdate(logView.LogViewId.Value, RestrictionType.Restrictions, logView.Restrictions, deletedRestrictionFilterGroups, correlationId);                                     

                // The link helpers are called for every item currently on the view, in a different
                // order than in Insert.
                InsertIntegrationsInMessageView(logView);
                InsertServicesInMessageView(logView);
                InsertSystemsInMessageView(logView);
                InsertEndPointsInMessageView(logView);
                InsertMessageTypesInMessageView(logView);

                scope.Complete();
            }

            return SelectById(logView.LogViewId.Value);
        }

        private Dapper.DynamicParameters CreateDefaultInsertUpdateParameters(LogView logView, Guid correlationId)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@name", logView.Name);
            parameters.Add("@description", logView.Description);
            parameters.Add("@webSite", logView.WebSite);
            parameters.Add("@showLogText", logView.ShowLogText);
            parameters.Add("@showIntegrations", logView.ShowIntegrations);
            parameters.Add("@showSystems", logView.ShowSystems);
            parameters.Add("@showEndpoints", logView.ShowEndPoints);
            parameters.Add("@showSeqNo", logView.ShowSeqNo);
            parameters.Add("@showServices", logView.ShowServices);
            parameters.Add("@showContracts", logView.ShowContracts);
            parameters.Add("@showLogAgents", logView.ShowLogAgents);
            parameters.Add("@showSearchFields", logView.ShowSearchFields);
            parameters.Add("@showRestrictedSearchFields", logView.ShowRestrictedSearchFields);
            // ShowCustomizedColumns is cast to byte before it is sent, so the enum reaches the
            // procedure as its numeric value.
            parameters.Add("@showCustomizedColumns", (byte)logView.ShowCustomizedColumns);
            parameters.Add("@searchByProcessingStateAllowed", logView.SearchByProcessingStateAllowed);
            parameters.Add("@searchByLogStatusAllowed", logView.SearchByLogStatusAllowed);
            parameters.Add("@messageViewType", logView.MessageViewType);
            parameters.Add("@showMessageTypes", logView.ShowMessageTypes);
            parameters.Add("@autoStartSearch", logView.AutoStartSearch);
            parameters.Add("@groupByLazyLoading", logView.GroupByLazyLoading);
            parameters.Add("@searchByLocalInterchangeIdAllowed", logView.SearchByLocalInterchangeIdAllowed);
            parameters.Add("@displaySearchFieldsCollapsed", logView.DisplaySearchFieldsCollapsed);
            parameters.Add("@correlationId", correlationId);

            // The lock flag is only honoured when group-by fields exist; a null or empty list
            // always sends false, whatever LockGroupByFields holds.
            if (logView.GroupByFields != null && logView.GroupByFields.Count > 0)
            {
                parameters.Add("@lockGroupByFields", logView.LockGroupByFields);
            }
            else
            {
                parameters.Add("@lockGroupByFields", false);
            }

            parameters.Add("@groupDisplayCollapsed", logView.GroupDisplayCollapsed);
            parameters.Add("@groupDisplaySummary", logView.GroupDisplaySummary);

            // Without a TimeIntervalConfig the id goes as null, which Dapper sends as a database
            // NULL.
            if (logView.TimeIntervalConfig != null)
            {
                parameters.Add("@timeIntervalConfigId", logView.TimeIntervalConfig.TimeIntervalConfigId);
            }
            else
            {
                parameters.Add("@timeIntervalConfigId", null);
            }

            // Only CustomConfiguration sends a display field configuration id, and in that case
            // CustomizedColumnsDisplayFieldConfiguration must be set or this line throws; every
            // other mode sends null.
            if (logView.ShowCustomizedColumns == CustomizedColumsConfigurationType.CustomConfiguration)
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", logView.CustomizedColumnsDisplayFieldConfiguration.DisplayFieldConfigurationId);
            }
            else
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", null);
            }

            parameters.Add("@domainUser", this.currentUser);
            return parameters;
        }

        public void Delete(LogView logView, Guid correlationId)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@logViewId", logView.LogViewId);
            parameters.Add("@domainUser", this.currentUser);
            parameters.Add("@correlationId", correlationId);
            this.Execute(parameters, "cnfg_LogViews_Delete");
        }

        /// <summary>
        /// Same parameters as Delete against the restore procedure.
        /// </summary>
        public void Restore(LogView logView, Guid correlationId)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@logViewId", logView.LogViewId);
            parameters.Add("@domainUser", this.currentUser);
            parameters.Add("@correlationId", correlationId);
            this.Execute(parameters, "cnfg_LogViews_Restore");
        }

        /// <summary>
        /// Only the role id is sent; each returned view goes through the full Query mapping.
        /// </summary>
        public List<LogView> SelectByRole(Role role)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@roleId", role.RoleId);            
            return this.Query(parameters, "cnfg_LogViews_SelectByRole");
        }

        /// <summary>
        /// Paged variant of the same procedure, with numberOfItems and page passed straight
        /// through.
        /// </summary>
        public List<LogView> SelectByRole(Role role, int numberOfItems, int page)
        {
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("@roleId", role.RoleId);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);                        
            return this.Query(parameters, "cnfg_LogViews_SelectByRole");
        }

        /// <summary>
        /// The role id list is added through IdArrayTableType.AddIdTable under the name roleIds, so
        /// several roles are sent in one parameter instead of one call per role.
        /// </summary>
        public List<LogView> SelectByRoles(List<int> roleIds)
        {
            var parameters = new Dapper.DynamicParameters();
            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");            
            return this.Query(parameters, "cnfg_LogViews_SelectByRoles");
        }

        /// <summary>
        /// Unlike SelectAll and SelectLightByRoles, the filter here is always sent, even when it is
        /// an empty string.
        /// </summary>
        public List<LogView> SelectByRoles(List<int> roleIds, int numberOfItems, int page, string filter = "")
        {
            var parameters = new Dapper.DynamicParameters();
            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);
            parameters.Add("@filter", filter);

            return this.Query(parameters, "cnfg_LogViews_SelectByRoles");
        }

        /// <summary>
        /// Uses QueryLight, so the views come back without the child collections that Query would
        /// fill.
        /// </summary>
        public List<LogView> SelectLightByRoles(List<int> roleIds)
        {
            var parameters = new Dapper.DynamicParameters();
            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");
            return this.QueryLight(parameters, "cnfg_LogViews_SelectLightByRoles");
        }

        /// <summary>
        /// Paged light list by roles; filter and orderBy are left out when null or empty, as in the
        /// paged SelectAll.
        /// </summary>
        public List<LogView> SelectLightByRoles(List<int> roleIds, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            var parameters = new Dapper.DynamicParameters();
            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);

            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@filter", filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                parameters.Add("@orderBy", orderBy);
            }            

            return this.QueryLight(parameters, "cnfg_LogViews_SelectLightByRoles");
        }

        /// <summary>
        /// Always sends the filter, matching the paged SelectByRoles, so the two can be paired for
        /// paging.
        /// </summary>
        public int CountByRoles(List<int> roleIds, string filter = "")
        {
            var parameters = new Dapper.DynamicParameters();
            IdArrayTableType.AddIdTable(parameters, roleIds, "roleIds");
            parameters.Add("@filter", filter);
            return this.Count(parameters, "cnfg_LogViews_CountByRoles");
        }

        /// <summary>
        /// The joined row set has one row per combination of a view and its linked items, so one
        /// view can appear on many rows; this method rebuilds each view once and returns the list
        /// filled inside the mapping callback rather than the result of the Dapper call.
        /// </summary>
        private List<LogView> Query(Dapper.DynamicParameters p, string procedureName)
        {
            // current and currentRole carry over from one row to the next; a new LogView is
            // started only when the id changes, so rows of one view must come consecutively or
            // that view would appear twice in the list.
            LogView current = null;
            Role currentRole = null;
            List<LogView> messageViews = new List<LogView>();           

            using (SqlConnection connection = this.GetSqlConnection())
            {
                // splitOn names the column where each next object starts, in the same order as the
                // type arguments; the ten-type mapping gives the callback one object per part of
                // the row, null when that part is empty.
                connection.Query<LogView, EndPoint, Integration, MessageType, Role, Service, Model.Config.System, User, LogAgent, TimeIntervalConfig, LogView>(
                    procedureName,
                    (mv, e, i, mt, r, s, sy, u, las, tic) =>
                    {
                        // On the first row of a view, the collections are replaced with empty
                        // lists so the checks below can add to them; CustomizedColumns is also
                        // reset here.
                        if (current == null || current.LogViewId != mv.LogViewId)
                        {
                            current = mv;
                            current.EndPoints = new List<EndPoint>();
                            current.Integrations = new List<Integration>();
                            current.MessageTypes = new List<MessageType>();
                            current.Roles = new List<Role>();
                            current.Services = new List<Service>();
                            current.Systems = new List<Model.Config.System>();
                            current.LogAgents = new List<LogAgent>();
                            current.CustomizedColumns = new List<DisplayField>();
                            messageViews.Add(current);
                        }

                        // Each check adds an item only if its id is not already in the list; for
                        // example, a view with 2 endpoints and 3 roles may come as 6 rows, and
                        // without the check each endpoint would be added 3 times.
                        if (e != null && current.EndPoints.Any(c => c.EndPointId == e.EndPointId) == false)
                        {
                            current.EndPoints.Add(e);
                        }

                        if (i != null && current.Integrations.Any(c => c.IntegrationId == i.IntegrationId) == false)
                        {
                            current.Integrations.Add(i);
                        }

                        if (mt != null && current.MessageTypes.Any(c => c.MessageTypeId == mt.MessageTypeId) == false)
                        {
                            current.MessageTypes.Add(mt);
                        }

                        // A role seen for the first time gets a new Users collection; a role
                        // already on the view is looked up again so the user from this row is
                        // added to that same role.
                        if (r != null && current.Roles.Any(c => c.RoleId == r.RoleId) == false)
                        {
                            // Users are attached to the role that came on the same row.
                            currentRole = r;
                            currentRole.Users = new global::System.Collections.ObjectModel.Collection<User>();
                            current.Roles.Add(r);
                        }
                        else if (r != null)
                        {
                            currentRole = current.Roles.First(c => c.RoleId == r.RoleId);
                        }

                        if (s != null && current.Services.Any(c => c.ServiceId == s.ServiceId) == false)
                        {
                            current.Services.Add(s);
                        }

                        if (sy != null && current.Systems.Any(c => c.SystemId == sy.SystemId) == false)
                        {
                            current.Systems.Add(sy);
                        }

                        // Users are kept per role, so the same user under two roles is stored once
                        // under each.
                        if (u != null && currentRole.Users.All(u2 => u2.UserId != u.UserId))
                        {
                            currentRole.Users.Add(u);
                        }

                        if (las != null && current.LogAgents.Any(c => c.LogAgentId == las.LogAgentId) == false)
                        {
                            current.LogAgents.Add(las);
                        }

                        // Only the first non-null time interval config is kept; later rows for the
                        // same view do not replace it.
                        if (tic != null && current.TimeIntervalConfig == null)
                        {
                            current.TimeIntervalConfig = tic;
                        }

                        return current;
                    },
                    p,
                    splitOn: "EndpointId,IntegrationId,MessageTypeId,RoleId,ServiceId,SystemId,UserId,LogAgentId,TimeIntervalConfigId",
                    commandType: CommandType.StoredProcedure);
            }

            return messageViews;
        }

        /// <summary>
        /// Maps each row straight onto a LogView with no splitting or grouping, so only the view's
        /// own columns are filled.
        /// </summary>
        private List<LogView> QueryLight(Dapper.DynamicParameters p, string procedureName)
        {
            using (SqlConnection connection = this.GetSqlConnection())
            {
                return connection.Query<LogView>(
                    procedureName,
                    p,
                    commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Writes one link row per endpoint with its ArtifactRenaming and the current user; a null
        /// list is skipped, an empty one does nothing.
        /// </summary>
        private void InsertEndPointsInMessageView(LogView logView)
        {
            if (logView.EndPoints == null)
            {
                return;
            }

            foreach (var endPoint in logView.EndPoints)
            {
                var parameters = new Dapper.DynamicParameters();
                parameters.Add("@endPointId", endPoint.EndPointId);
                parameters.Add("@messageViewId", logView.LogViewId);
                parameters.Add("@artifactRenaming", endPoint.ArtifactRenaming);
                parameters.Add("@domainUser", this.currentUser);
                this.Execute(parameters, "cnfg_EndPointsInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Same pattern as the endpoint links, one procedure call per integration.
        /// </summary>
        private void InsertIntegrationsInMessageView(LogView logView)
        {
            if (logView.Integrations == null)
            {
                return;
            }

            foreach (var integration in logView.Integrations)
            {
                var parameters = new Dapper.DynamicParameters();
                parameters.Add("@integrationId", integration.IntegrationId);
                parameters.Add("@messageViewId", logView.LogViewId);
                parameters.Add("@artifactRenaming", integration.ArtifactRenaming);
                parameters.Add("@domainUser", this.currentUser);
                this.Execute(parameters, "cnfg_IntegrationsInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Same pattern, one procedure call per message type.
        /// </summary>
        private void InsertMessageTypesInMessageView(LogView logView)
        {
            if (logView.MessageTypes == null)
            {
                return;
            }

            foreach (var messageType in logView.MessageTypes)
            {
                var parameters = new Dapper.DynamicParameters();
                parameters.Add("@messageTypeId", messageType.MessageTypeId);
                parameters.Add("@messageViewId", logView.LogViewId);
                parameters.Add("@artifactRenaming", messageType.ArtifactRenaming);
                parameters.Add("@domainUser", this.currentUser);
                this.Execute(parameters, "cnfg_MessageTypesInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Same pattern, one procedure call per service.
        /// </summary>
        private void InsertServicesInMessageView(LogView logView)
        {
            if (logView.Services == null)
            {
                return;
            }

            foreach (var service in logView.Services)
            {
                var parameters = new Dapper.DynamicParameters();
                parameters.Add("@serviceId", service.ServiceId);
                parameters.Add("@messageViewId", logView.LogViewId);
                parameters.Add("@artifactRenaming", service.ArtifactRenaming);
                parameters.Add("@domainUser", this.currentUser);
                this.Execute(parameters, "cnfg_ServicesInMessageViews_Insert");
            }
        }       

        /// <summary>
        /// Same pattern, one procedure call per system.
        /// </summary>
        private void InsertSystemsInMessageView(LogView logView)
        {
            if (logView.Systems == null)
            {
                return;
            }

            foreach (var system in logView.Systems)
            {
                var parameters = new Dapper.DynamicParameters();
                parameters.Add("@systemId", system.SystemId);
                parameters.Add("@messageViewId", logView.LogViewId);
                parameters.Add("@artifactRenaming", system.ArtifactRenaming);
                parameters.Add("@domainUser", this.currentUser);
                this.Execute(parameters, "cnfg_SystemsInMessageViews_Insert");
            }
        }        
    }
}
