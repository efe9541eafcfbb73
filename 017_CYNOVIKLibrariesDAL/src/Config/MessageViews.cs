/*
 * Reads and writes message view configuration through stored procedures called with Dapper. Full
 * reads go through Query, which folds flat joined rows into one MessageView per id, together with
 * its endpoints, integrations, message types, roles with their users, services, systems, log agent
 * sources and time interval. Light reads and counts use simpler mappers. Insert and Update send
 * the view's scalar settings, then write each linked collection with its own procedure call inside
 * one TransactionScope, and finally read the view back through SelectByKey. Every write procedure
 * call passes the domain user given to the constructor.
 */
namespace CYNOVIK.Libraries.DAL.Config
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using Dapper;
    using CYNOVIK.Libraries.DAL.Base;
    using CYNOVIK.Libraries.Model.Config;
    using System;
    using System.Transactions;

    /// <summary>
    /// MessageViews DAL
    /// </summary>
    public class MessageViews : DataAccess
    {
        private readonly string domainUser;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageViews"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="domainUser">The domain user.</param>
        public MessageViews(string connectionString, string domainUser)
            : base(connectionString)
        {
            this.domainUser = domainUser;
        }

        #region Public Method
        /// <summary>
        /// Selects all.
        /// </summary>
        /// <param name="includeDeleted">if set to <c>true</c> [include deleted].</param>
        /// <returns>
        /// Returns a list of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectAll(bool includeDeleted)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);

            // Uses the same procedure as the paged overload but sends no @numberOfItems or @page,
            // so paging is left to however the procedure treats their absence.
            return this.Query(parameters, "cnfg_MessageViews_SelectAll");
        }

        /// <summary>
        /// Selects all.
        /// </summary>
        /// <param name="includeDeleted">if set to <c>true</c> [include deleted].</param>
        /// <param name="numberOfItems">The number of items per page.</param>        
        /// <param name="page">The page number you like to query.</param>
        /// <param name="filter">The navigation search field.</param>
        /// <returns>
        /// Returns a list of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);
            // A null or empty filter is not sent at all, so the procedure receives no @s rather
            // than an empty string.
            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@s", filter);
            }

            // The order text is handed to the procedure to interpret and is omitted when null or
            // empty.
            if (!string.IsNullOrEmpty(orderBy))
            {
                parameters.Add("@orderBy", orderBy);
            }

            return this.Query(parameters, "cnfg_MessageViews_SelectAll");
        }
        /// <summary>
        /// Counts all number of items contained in the table.
        /// </summary>
        /// <param name="includeDeleted">if set to <c>true</c> [include deleted].</param>
        /// <param name="s">The navigation search field.</param>
        /// <returns>
        /// Return the number of items contained in the table.
        /// </returns>
        public int CountAll(bool includeDeleted, string s = "")
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);
            // As in the paged SelectAll, @s is sent only when the filter is non-empty, so a count
            // and the page it describes can use the same filter rule.
            if (!string.IsNullOrEmpty(s))
            {
                parameters.Add("@s", s);
            }

            // Count reads the first column of the first result row.
            return this.Count(parameters, "cnfg_MessageViews_CountAll");
        }

        /// <summary>
        /// Selects the specified message view.
        /// </summary>
        /// <param name="key">The message view ID.</param>
        /// <returns>
        /// Returns a MessageView.
        /// </returns>
        public MessageView SelectByKey(int? key)
        {
            var parameters = new DynamicParameters();
            // A null key is sent as a null parameter value.
            parameters.Add("@messageViewId", key);

            // Query merges rows by view id, so one id normally yields one object. SingleOrDefault
            // returns null when no view matches and throws if two objects come back, which happens
            // when rows of the same view are not adjacent in the result.
            return this.Query(parameters, "cnfg_MessageViews_SelectByKey").SingleOrDefault();
        }

        /// <summary>
        /// Selects the by name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>
        /// Returns a MessageView.
        /// </returns>
        public MessageView SelectByName(string name)
        {
            var parameters = new DynamicParameters();
            // The name is matched by the procedure; a missing view gives null through
            // SingleOrDefault.
            parameters.Add("@messageViewName", name);

            return this.Query(parameters, "cnfg_MessageViews_SelectByName").SingleOrDefault();
        }

        /// <summary>
        /// Inserts the specified log view.
        /// </summary>
        /// <param name="logView">The log view.</param>
        /// <param name="correlationId">The correlation id.</param>
        /// <returns>
        /// Returns a MessageView.
        /// </returns>
        public MessageView Insert(MessageView logView, Guid? correlationId)
        {
            // Holds the reloaded view so it can be returned after the transaction scope has been
            // disposed.
            MessageView mv;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@name", logView.Name);
            parameters.Add("@description", logView.Description);
            parameters.Add("@webSite", logView.WebSite);
            parameters.Add("@showLogText", logView.ShowLogText);
            parameters.Add("@showIntegrations", logView.ShowIntegrations);
            parameters.Add("@showSystems", logView.ShowSystems);
            parameters.Add("@showEndpoints", logView.ShowEndPoints);
            parameters.Add("@showSeqNo", logView.ShowSeqNo);
            parameters.Add("@showServices", logView.ShowServices);
            parameters.Add("@showLogAgentSources", logView.ShowLogAgentSources);
            parameters.Add("@showSearchFields", logView.ShowSearchFields);            
            parameters.Add("@showRestrictedSearchFields", logView.ShowRestrictedSearchFields);            
            // The enum is cast to byte so the procedure receives its numeric value rather than the
            // enum type.
            parameters.Add("@showCustomizedColumns", (byte)logView.ShowCustomizedColumns);
            parameters.Add("@searchByLogStatusAllowed", logView.SearchByLogStatusAllowed);
            parameters.Add("@resendAllowed", logView.ResendAllowed);
            parameters.Add("@repairAllowed", logView.RepairAllowed);
            parameters.Add("@viewMessageRawAllowed", logView.ViewMessageRawAllowed);
            parameters.Add("@messageViewType", logView.MessageViewType);
            parameters.Add("@showMessageTypes", logView.ShowMessageTypes);
            parameters.Add("@autoStartSearch", logView.AutoStartSearch);
            // Without a group field, the lock flag is forced to false whatever
            // LockGroupOnDefaultSearchField holds. With a group field, its SearchFieldId must have
            // a value, because .Value throws on an empty nullable.
            if (logView.GroupOnDefaultSearchField != null)
            {
                parameters.Add("@groupOnDefaultSearchFieldId", logView.GroupOnDefaultSearchField.SearchFieldId.Value);
                parameters.Add("@lockGroupOnDefaultSearchField", logView.LockGroupOnDefaultSearchField);
            }
            else
            {
                parameters.Add("@groupOnDefaultSearchFieldId", null);
                parameters.Add("@lockGroupOnDefaultSearchField", false);
            }

            // The time interval is optional; without one, a null id is sent.
            if (logView.TimeIntervalConfig != null)
            {
                parameters.Add("@timeIntervalConfigId", logView.TimeIntervalConfig.TimeIntervalConfigId);
            }
            else
            {
                parameters.Add("@timeIntervalConfigId", null);
            }

            // Only the Save mode links a display field configuration, and
            // CustomizedColumnsDisplayFieldConfiguration must then be non-null. Every other mode
            // sends a null id.
            if (logView.ShowCustomizedColumns == CustomizedColumsConfigurationType.Save)
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", logView.CustomizedColumnsDisplayFieldConfiguration.DisplayFieldConfigurationId);
            }
            else
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", null);
            }

            parameters.Add("@domainUser", this.domainUser);

            // A null correlation id is left off entirely instead of being sent as a null value.
            if (correlationId != null)
            {
                parameters.Add("@correlationId", correlationId);
            }

            // Each helper below opens its own SqlConnection, and those connections enlist in this
            // ambient transaction. If an exception skips tx.Complete, disposing the scope rolls
            // back the view row and all its link rows together.
            using (var tx = new TransactionScope(TransactionScopeOption.Required))
            {
                // The insert procedure returns the new row, which is read through the full mapper
                // to obtain the generated id.
                MessageView resultView = this.Query(parameters, "cnfg_MessageViews_Insert").SingleOrDefault();
                // The id must be copied onto logView before the link helpers run, because each of
                // them reads logView.MessageViewId.
                logView.MessageViewId = resultView.MessageViewId;

                // Passing null as the stored list makes every customized column and search field
                // go to its Insert procedure, since a new view has no existing links to update.
                this.InsertOrUpdateCustomizedColumnsInMessageView(logView, null, correlationId);
                this.InsertOrUpdateSearchFieldsInMessageView(logView, null, correlationId);
                this.InsertEndPointsInMessageView(logView);
                this.InsertIntegrationsInMessageView(logView);
                this.InsertMessageTypesInMessageView(logView);
                this.InsertRolesInMessageView(logView);
                this.InsertServicesInMessageView(logView);
                this.InsertSystemsInMessageView(logView);
                this.InsertLogAgentSourcesInMessageView(logView);

                // The view is read back inside the scope, so it sees the rows this transaction
                // just wrote before commit.
                mv = this.SelectByKey(resultView.MessageViewId);

                tx.Complete();
            }

            return mv;
        }

        /// <summary>
        /// Updates the specified log view.
        /// </summary>
        /// <param name="logView">The log view.</param>
        /// <returns>
        /// Returns a MessageView.
        /// </returns>
        public MessageView Update(MessageView logView, Guid? correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@name", logView.Name);
            parameters.Add("@description", logView.Description);
            parameters.Add("@webSite", logView.WebSite);
            parameters.Add("@showLogText", logView.ShowLogText);
            parameters.Add("@showIntegrations", logView.ShowIntegrations);
            parameters.Add("@showSystems", logView.ShowSystems);
            parameters.Add("@showEndpoints", logView.ShowEndPoints);
            parameters.Add("@showSeqNo", logView.ShowSeqNo);
            parameters.Add("@showServices", logView.ShowServices);
            parameters.Add("@showLogAgentSources", logView.ShowLogAgentSources);
            parameters.Add("@showSearchFields", logView.ShowSearchFields);
            parameters.Add("@showRestrictedSearchFields", logView.ShowRestrictedSearchFields);
            parameters.Add("@showCustomizedColumns", (byte)logView.ShowCustomizedColumns);
            parameters.Add("@resendAllowed", logView.ResendAllowed);
            // Active and deleted flags are sent only on update; Insert does not pass them.
            parameters.Add("@isActive", logView.IsActive);
            parameters.Add("@isDeleted", logView.IsDeleted);
            parameters.Add("@searchByLogStatusAllowed", logView.SearchByLogStatusAllowed);
            // This identifies the row to change. MessageViewId must have a value, because the link
            // steps below read .Value.
            parameters.Add("@messageViewId", logView.MessageViewId);
            parameters.Add("@repairAllowed", logView.RepairAllowed);
            parameters.Add("@viewMessageRawAllowed", logView.ViewMessageRawAllowed);
            parameters.Add("@messageViewType", logView.MessageViewType);
            parameters.Add("@showMessageTypes", logView.ShowMessageTypes);
            parameters.Add("@autoStartSearch", logView.AutoStartSearch);
            if (logView.GroupOnDefaultSearchField != null)
            {
                parameters.Add("@groupOnDefaultSearchFieldId", logView.GroupOnDefaultSearchField.SearchFieldId.Value);
                parameters.Add("@lockGroupOnDefaultSearchField", logView.LockGroupOnDefaultSearchField);
            }
            else
            {
                parameters.Add("@groupOnDefaultSearchFieldId", null);
                parameters.Add("@lockGroupOnDefaultSearchField", false);
            }

            if (logView.TimeIntervalConfig != null)
            {
                parameters.Add("@timeIntervalConfigId", logView.TimeIntervalConfig.TimeIntervalConfigId);
            }
            else
            {
                parameters.Add("@timeIntervalConfigId", null);
            }

            if (logView.ShowCustomizedColumns == CustomizedColumsConfigurationType.Save)
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", logView.CustomizedColumnsDisplayFieldConfiguration.DisplayFieldConfigurationId);
            }
            else
            {
                parameters.Add("@customizedColumnsOnDisplayFieldConfigurationId", null);
            }

            parameters.Add("@domainUser", this.domainUser);

            if (correlationId != null)
            {
                parameters.Add("@correlationId", correlationId);
            }

            using (var tx = new TransactionScope(TransactionScopeOption.Required))
            {
                // The update procedure's result is discarded; the view is reloaded after commit
                // instead.
                this.Query(parameters, "cnfg_MessageViews_Update").SingleOrDefault();

                // These DALs use the same connection string and user, so their reads also run
                // inside this transaction.
                DisplayFields dal = new DisplayFields(this.connectionString, this.domainUser);
                SearchFields sfDal = new SearchFields(this.connectionString, this.domainUser);

                // The current links are read before anything changes, so the delete and upsert
                // steps below can compare the request against them.
                var oldCustomizedColumns = dal.SelectForMessageView(logView.MessageViewId.Value);

                // Delete runs before upsert: stored columns no longer requested are removed first,
                // then the requested ones are updated or inserted. For example, with A, B and C
                // stored and B and D requested, A and C are deleted, B is updated and D is
                // inserted.
                this.DeleteCustomizedColumnsInMessageView(logView, oldCustomizedColumns, correlationId);
                this.InsertOrUpdateCustomizedColumnsInMessageView(logView, oldCustomizedColumns, correlationId);

                // Search fields follow the same compare, delete, then upsert sequence, using the
                // stored list from SearchFields.
                var oldSearchFields = sfDal.SelectAllArtifactRenamingByMessageViewId(logView.MessageViewId.Value);

                this.DeleteSearchFieldsInMessageView(logView, oldSearchFields, correlationId);
                this.InsertOrUpdateSearchFieldsInMessageView(logView, oldSearchFields, correlationId);
                // Apart from log agent sources, whose helper clears existing links first, these
                // collections are only passed to insert procedures here; no delete for them runs
                // in this method.
                this.InsertIntegrationsInMessageView(logView);
                this.InsertServicesInMessageView(logView);
                this.InsertSystemsInMessageView(logView);
                this.InsertEndPointsInMessageView(logView);
                this.InsertMessageTypesInMessageView(logView);
                this.InsertRolesInMessageView(logView);
                this.InsertLogAgentSourcesInMessageView(logView);

                tx.Complete();
            }

            // The view is reloaded after the scope is disposed, so the returned view reflects the
            // committed state.
            return this.SelectByKey(logView.MessageViewId);
        }

        /// <summary>
        /// Deletes the specified log view.
        /// </summary>
        /// <param name="messageView">The log view.</param>
        public void Delete(MessageView messageView)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@messageViewId", messageView.MessageViewId);
            parameters.Add("@domainUser", this.domainUser);

            // No transaction scope or link helper runs here; the procedure receives only the id
            // and the user.
            this.Execute(parameters, "cnfg_MessageViews_Delete");
        }
        #endregion Public Method

        #region Select By Roles

        /// <summary>
        /// Selects the by role.
        /// </summary>
        /// <param name="role">The role.</param>
        /// <returns>
        /// Returns a List of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectByRole(Role role)
        {
            DynamicParameters parameters = new DynamicParameters();
            // The role must be non-null, since its RoleId is read directly.
            parameters.Add("@roleId", role.RoleId);

            // Same procedure as the paged overload, without the paging parameters.
            return this.Query(parameters, "cnfg_MessageViews_SelectByRole");
        }

        /// <summary>
        /// Selects the by role.
        /// </summary>
        /// <param name="role">The role.</param>
        /// <param name="numberOfItems">The number of items per page.</param>        
        /// <param name="page">The page number you like to query.</param>
        /// <returns>
        /// Returns a List of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectByRole(Role role, int numberOfItems, int page)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@roleId", role.RoleId);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);

            return this.Query(parameters, "cnfg_MessageViews_SelectByRole");
        }

        /// <summary>
        /// Selects the by roles.
        /// </summary>
        /// <param name="roles">The roles.</param>
        /// <returns>
        /// Returns a List of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectByRoles(string roles)
        {
            DynamicParameters parameters = new DynamicParameters();
            // Role ids travel as a single string parameter whose format is defined by the
            // procedure.
            parameters.Add("@roleIds", roles);

            return this.Query(parameters, "cnfg_MessageViews_SelectByRoles");
        }

        /// <summary>
        /// Selects the by roles.
        /// </summary>
        /// <param name="roles">The roles.</param>
        /// <param name="numberOfItems">The number of items per page.</param>
        /// <param name="page">The page number you like to query.</param>
        /// <param name="s">The navigation search field.</param>
        /// <returns>
        /// Returns a list of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectByRoles(string roles, int numberOfItems, int page, string s = "")
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@roleIds", roles);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);
            // Unlike the SelectAll and SelectLightByRoles overloads, @s is always sent here, even
            // when empty.
            parameters.Add("@s", s);

            return this.Query(parameters, "cnfg_MessageViews_SelectByRoles");
        }

        /// <summary>
        /// Selects the light by roles.
        /// </summary>
        /// <param name="roles">The roles.</param>
        /// <returns>
        /// Returns a list of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectLightByRoles(string roles)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@roleIds", roles);

            // QueryLight maps only the MessageView columns, so link collections are not filled
            // from the rows.
            return this.QueryLight(parameters, "cnfg_MessageViews_SelectLightByRoles");
        }

        /// <summary>
        /// Selects the light by roles.
        /// </summary>
        /// <param name="roles">The roles.</param>
        /// <param name="numberOfItems">The number of items per page.</param>        
        /// <param name="page">The page number you like to query.</param>
        /// <param name="filter">The navigation filter.</param>
        /// <returns>
        /// Returns a list of MessageView.
        /// </returns>
        public IEnumerable<MessageView> SelectLightByRoles(string roles, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@roleIds", roles);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);                        
            // As in SelectAll, filter and order are sent only when non-empty.
            if (!string.IsNullOrEmpty(filter))
            {
                parameters.Add("@s", filter);
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                parameters.Add("@orderBy", orderBy);
            }

            return this.QueryLight(parameters, "cnfg_MessageViews_SelectLightByRoles");
        }

        /// <summary>
        /// Counts the by roles.
        /// </summary>
        /// <param name="roles">The roles.</param>
        /// <param name="s">The navigation search field.</param>
        /// <returns>
        /// Return the number of items contained in the table.
        /// </returns>
        public int CountByRoles(string roles, string s = "")
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@roleIds", roles);
            // @s is always sent here, unlike CountAll, which omits an empty filter.
            parameters.Add("@s", s);

            return this.Count(parameters, "cnfg_MessageViews_CountByRoles");
        }
        #endregion Select By Roles

        #region Private Methods

        /// <summary>
        /// method that executed a stored procedure and returns the result in a scalar.
        /// </summary>
        /// <param name="p">The dynamic parameters.</param>
        /// <param name="procedureName">the name of the stored procedure.</param>
        /// <returns>The count.</returns>
        private int Count(DynamicParameters p, string procedureName)
        {
            int count = 0;

            using (SqlConnection cnn = this.GetSqlConnection())
            {
                // buffered: false streams the rows, and ToList reads them before the connection
                // closes. First throws InvalidOperationException if the procedure returns no rows.
                // Query<int> maps the first column, so only the first column of the first row
                // counts.
                count = cnn.Query<int>(procedureName, p, buffered: false, commandType: CommandType.StoredProcedure).ToList().First();
            }

            return count;
        }

        /// <summary>
        /// Queries the database using the stored procedure specified in <paramref name="procedureName"/> 
        /// whith the values in <paramref name="p"/>.
        /// </summary>
        /// <param name="p">The dynamic parameters.</param>
        /// <param name="procedureName">The stored procedure name.</param>
        /// <returns>
        /// Return the message view with full info.
        /// </returns>
        private IEnumerable<MessageView> Query(DynamicParameters p, string procedureName)
        {
            // current and currentRole carry state from row to row: the view and the role being
            // filled.
            MessageView current = null;
            Role currentRole = null;
            List<MessageView> messageViews = new List<MessageView>();

            using (SqlConnection cnn = this.GetSqlConnection())
            {
                // Each result row is split into ten objects at the splitOn columns, whose order
                // must match the type list. The callback merges them into the view being built,
                // and the messageViews list, not the value returned by the call, is the method's
                // result.
                cnn.Query<MessageView, EndPoint, Integration, MessageType, Role, Service, Model.Config.System, User, LogAgentSource, TimeIntervalConfig, MessageView>(
                    procedureName,
                    (mv, e, i, mt, r, s, sy, u, las, tic) =>
                        {
                            // A new view starts only when the id differs from the previous row's,
                            // so the procedure must return a view's rows consecutively. For
                            // example, ids 1, 1, 2 give two views, while 1, 2, 1 give three, two
                            // of them with id 1.
                            if (current == null || current.MessageViewId != mv.MessageViewId)
                            {
                                // The mapped view's collections are replaced with fresh empty
                                // lists before links are added. CustomizedColumns stays empty,
                                // because no part of the row fills it in this mapper.
                                current = mv;
                                current.EndPoints = new List<EndPoint>();
                                current.Integrations = new List<Integration>();
                                current.MessageTypes = new List<MessageType>();
                                current.Roles = new List<Role>();
                                current.Services = new List<Service>();
                                current.Systems = new List<Model.Config.System>();
                                current.LogAgentSources = new List<LogAgentSource>();
                                current.CustomizedColumns = new List<DisplayField>();

                                messageViews.Add(current);
                            }

                            // Joined rows repeat each linked item once for every combination with
                            // the other links, so each collection is deduplicated by its id.
                            if (e != null && !current.EndPoints.Any(c => c.EndPointId == e.EndPointId))
                            {
                                current.EndPoints.Add(e);
                            }

                            if (i != null && !current.Integrations.Any(c => c.IntegrationId == i.IntegrationId))
                            {
                                current.Integrations.Add(i);
                            }

                            if (mt != null && !current.MessageTypes.Any(c => c.MessageTypeId == mt.MessageTypeId))
                            {
                                current.MessageTypes.Add(mt);
                            }

                            // Users are attached to the role on the same row. A role already held
                            // by this view is reused, so repeated role rows keep their users.
                            if (r != null)
                            {
                                currentRole = current.Roles.FirstOrDefault(c => c.RoleId == r.RoleId);
                                if (currentRole == null)
                                {
                                    currentRole = r;
                                    currentRole.Users = new global::System.Collections.ObjectModel.Collection<User>();
                                    current.Roles.Add(r);
                                }
                            }

                            if (s != null && !current.Services.Any(c => c.ServiceId == s.ServiceId))
                            {
                                current.Services.Add(s);
                            }

                            if (sy != null && !current.Systems.Any(c => c.SystemId == sy.SystemId))
                            {
                                current.Systems.Add(sy);
                            }

                            // A user is attached to currentRole, which is the role from this row
                            // or the last row that carried one, and is deduplicated by UserId
                            // within that role.
                            if (u != null && currentRole.Users.All(u2 => u2.UserId != u.UserId))
                            {
                                currentRole.Users.Add(u);
                            }

                            if (las != null && !current.LogAgentSources.Any(c => c.LogAgentSourceId == las.LogAgentSourceId))
                            {
                                current.LogAgentSources.Add(las);
                            }

                            // Only the first non-null time interval seen for a view is kept.
                            if (tic != null && current.TimeIntervalConfig == null)
                            {
                                current.TimeIntervalConfig = tic;
                            }

                            // The same current object is returned for every row of a view; the
                            // mapper's return value is not what the method collects.
                            return current;
                        },
                    p,
                    commandType: CommandType.StoredProcedure,
                    splitOn: "EndpointId,IntegrationId,MessageTypeId,RoleId,ServiceId,SystemId,UserId,LogAgentSourceId,TimeIntervalConfigId");
            }

            return messageViews;
        }

        /// <summary>
        /// Queries the light.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <returns>
        /// Returns a list of MessageView.
        /// </returns>
        private IEnumerable<MessageView> QueryLight(DynamicParameters p, string procedureName)
        {
            using (SqlConnection cnn = this.GetSqlConnection())
            {
                // Dapper buffers by default, so the rows are read into a list before the using
                // block closes the connection.
                return cnn.Query<MessageView>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Executes the specified p.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="procedureName">Name of the procedure.</param>
        private void Execute(DynamicParameters p, string procedureName)
        {
            using (SqlConnection cnn = this.GetSqlConnection())
            {
                // A connection is opened and disposed for each call. Inside a TransactionScope,
                // each such connection joins the ambient transaction.
                cnn.Execute(procedureName, p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Deletes the customized columns attached with logView.
        /// </summary>
        /// <param name="logView">The log view.</param>        
        private void DeleteCustomizedColumnsInMessageView(MessageView logView, List<DisplayField> oldCustomizedColumns, Guid? correlationId)
        {
            // Compares the old customized columns to the customized columns
            var exceptedColumns = oldCustomizedColumns.Except(logView.CustomizedColumns, new DisplayFieldComparer()).ToList();
            // Except yields the stored columns missing from logView.CustomizedColumns, as judged
            // by DisplayFieldComparer, without duplicates. Both lists must be non-null, and
            // DisplayFieldId and MessageViewId must have values, because .Value is read.
            foreach (var customizedColumn in exceptedColumns)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@displayFieldId", customizedColumn.DisplayFieldId.Value);
                parameters.Add("@messageViewId", logView.MessageViewId.Value);
                parameters.Add("@domainUser", this.domainUser);
                parameters.Add("@correlationId", correlationId);

                this.Execute(parameters, "cnfg_CustomizedColumnsInMessageViews_DeleteByDisplayFieldIdAndMessageViewId");
            }
        }

        /// <summary>
        /// Inserts the customized columns attached with logView.
        /// </summary>
        /// <param name="logView">The log view.</param>        
        private void InsertOrUpdateCustomizedColumnsInMessageView(MessageView logView, List<DisplayField> oldCustomizedColumns, Guid? correlationId)
        {
            // A null or empty list returns before any call, so no column is inserted or updated.
            // Removals happen only in the delete step, which Update runs first.
            if (logView.CustomizedColumns == null || logView.CustomizedColumns.Count == 0)
            {
                return;
            }
            
            // A null stored list, as Insert passes, is treated as empty, so every column goes to
            // the Insert procedure.
            if (oldCustomizedColumns == null)
            {
                oldCustomizedColumns = new List<DisplayField>();
            }

            foreach (var customizedColumn in logView.CustomizedColumns)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@displayFieldId", customizedColumn.DisplayFieldId);
                parameters.Add("@messageViewId", logView.MessageViewId);
                parameters.Add("@order", customizedColumn.Order);
                parameters.Add("@artifactRenaming", customizedColumn.ArtifactRenaming);
                parameters.Add("@domainUser", this.domainUser);
                parameters.Add("@correlationId", correlationId);

                // Membership in the stored list under DisplayFieldComparer chooses Update over
                // Insert. The same parameter set serves both procedures.
                if (!oldCustomizedColumns.Contains(customizedColumn, new DisplayFieldComparer()))
                {
                    this.Execute(parameters, "cnfg_CustomizedColumnsInMessageViews_Insert");
                }
                else
                {
                    this.Execute(parameters, "cnfg_CustomizedColumnsInMessageViews_Update");
                }
            }            
        }

        /// <summary>
        /// Deletes the search fields attached with logView.
        /// </summary>
        /// <param name="logView">The log view.</param>        
        private void DeleteSearchFieldsInMessageView(MessageView logView, List<SearchField> oldSearchFields, Guid? correlationId)
        {
            // Compares the old search fields to the search fields
            var exceptedColumns = oldSearchFields.Except(logView.SearchFields, new SearchFieldComparer()).ToList();
            // Stored search fields absent from the requested list under SearchFieldComparer are
            // deleted one call each. Both lists must be non-null, and SearchFieldId must have a
            // value.
            foreach (var searchField in exceptedColumns)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@searchFieldId", searchField.SearchFieldId.Value);
                parameters.Add("@messageViewId", logView.MessageViewId.Value);
                parameters.Add("@domainUser", this.domainUser);
                parameters.Add("@correlationId", correlationId);

                this.Execute(parameters, "cnfg_SearchFieldsInMessageViews_DeleteBySearchFieldIdAndMessageViewId");
            }
        }

        /// <summary>
        /// Inserts the search fields attached with logView.
        /// </summary>
        /// <param name="logView">The log view.</param>        
        private void InsertOrUpdateSearchFieldsInMessageView(MessageView logView, List<SearchField> oldSearchFields, Guid? correlationId)
        {
            // A null or empty list skips all inserts and updates; removals are left to
            // DeleteSearchFieldsInMessageView.
            if (logView.SearchFields == null || logView.SearchFields.Count == 0)
            {
                return;
            }
            
            // Insert passes null here, so every search field of a new view is inserted.
            if (oldSearchFields == null)
            {
                oldSearchFields = new List<SearchField>();
            }

            foreach (var searchField in logView.SearchFields)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@searchFieldId", searchField.SearchFieldId);
                parameters.Add("@messageViewId", logView.MessageViewId);                
                parameters.Add("@artifactRenaming", searchField.ArtifactRenaming);
                parameters.Add("@domainUser", this.domainUser);
                parameters.Add("@correlationId", correlationId);

                // A field already stored, compared by SearchFieldComparer, is updated, which can
                // change its artifact renaming; otherwise it is inserted.
                if (!oldSearchFields.Contains(searchField, new SearchFieldComparer()))
                {
                    this.Execute(parameters, "cnfg_SearchFieldsInMessageViews_Insert");
                }
                else
                {
                    this.Execute(parameters, "cnfg_SearchFieldsInMessageViews_Update");
                }
            }
        }

        /// <summary>
        /// Inserts the end points in message view.
        /// </summary>
        /// <param name="messageView">The message view.</param>
        private void InsertEndPointsInMessageView(MessageView messageView)
        {
            // A null collection is skipped; an empty one runs the loop zero times.
            if (messageView.EndPoints == null)
            {
                return;
            }

            foreach (EndPoint endPoint in messageView.EndPoints)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@endPointId", endPoint.EndPointId);
                parameters.Add("@messageViewId", messageView.MessageViewId);
                parameters.Add("@artifactRenaming", endPoint.ArtifactRenaming);
                parameters.Add("@domainUser", this.domainUser);

                // Nothing is checked against existing links here: the insert procedure runs for
                // every endpoint in the list.
                this.Execute(parameters, "cnfg_EndPointsInMessageViews_Insert");
            }
        }  

        /// <summary>
        /// Inserts the integrations in message view.
        /// </summary>
        /// <param name="messageView">The message view.</param>
        private void InsertIntegrationsInMessageView(MessageView messageView)
        {
            if (messageView.Integrations == null)
            {
                return;
            }

            foreach (Integration integration in messageView.Integrations)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@integrationId", integration.IntegrationId);
                parameters.Add("@messageViewId", messageView.MessageViewId);
                parameters.Add("@artifactRenaming", integration.ArtifactRenaming);
                parameters.Add("@domainUser", this.domainUser);

                // As with endpoints, each integration in the list goes straight to the insert
                // procedure with its artifact renaming.
                this.Execute(parameters, "cnfg_IntegrationsInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Inserts the message types in message view.
        /// </summary>
        /// <param name="messageView">The message view.</param>
        private void InsertMessageTypesInMessageView(MessageView messageView)
        {
            if (messageView.MessageTypes == null)
            {
                return;
            }

            foreach (MessageType messageType in messageView.MessageTypes)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@messageTypeId", messageType.MessageTypeId);
                parameters.Add("@messageViewId", messageView.MessageViewId);
                parameters.Add("@artifactRenaming", messageType.ArtifactRenaming);
                parameters.Add("@domainUser", this.domainUser);

                // Each message type goes to the insert procedure with its artifact renaming.
                this.Execute(parameters, "cnfg_MessageTypesInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Inserts the log agent sources in message view.
        /// </summary>
        /// <param name="messageView">The message view.</param>
        private void InsertLogAgentSourcesInMessageView(MessageView messageView)
        {
            if (messageView.LogAgentSources == null)
            {
                return;
            }

            // Existing log agent source links are removed first, so the list replaces them. A null
            // list returns earlier and leaves them untouched, while an empty list clears them all.
            this.DeleteLogAgentSourcesDeleteByMessageViewId(messageView.MessageViewId.Value);

            foreach (LogAgentSource logAgentSource in messageView.LogAgentSources)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@logAgentSourceId", logAgentSource.LogAgentSourceId);
                parameters.Add("@messageViewId", messageView.MessageViewId);
                parameters.Add("@domainUser", this.domainUser);

                this.Execute(parameters, "cnfg_LogAgentSourcesInMessageViews_Insert");
            }  
        }

        /// <summary>
        /// Deletes the log agent sources in message view.
        /// </summary>
        /// <param name="messageViewId">The message view id.</param>
        private void DeleteLogAgentSourcesDeleteByMessageViewId(int messageViewId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@messageViewId", messageViewId);
            parameters.Add("@domainUser", this.domainUser);

            // Removes every log agent source link of the view in one call.
            this.Execute(parameters, "cnfg_LogAgentSourcesInMessageViews_DeleteByMessageViewId");
        }

        /// <summary>
        /// Inserts the roles in message view.
        /// </summary>
        /// <param name="messageView">The message view.</param>
        private void InsertRolesInMessageView(MessageView messageView)
        {
            if (messageView.Roles == null)
            {
                return;
            }

            foreach (Role role in messageView.Roles)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@roleId", role.RoleId);
                parameters.Add("@messageViewId", messageView.MessageViewId);
                parameters.Add("@domainUser", this.domainUser);

                // Roles are linked without an artifact renaming, unlike endpoints, integrations,
                // message types, services and systems.
                this.Execute(parameters, "cnfg_RolesInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Inserts the services in message view.
        /// </summary>
        /// <param name="messageView">The message view.</param>
        private void InsertServicesInMessageView(MessageView messageView)
        {
            if (messageView.Services == null)
            {
                return;
            }

            foreach (Service service in messageView.Services)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@serviceId", service.ServiceId);
                parameters.Add("@messageViewId", messageView.MessageViewId);
                parameters.Add("@artifactRenaming", service.ArtifactRenaming);
                parameters.Add("@domainUser", this.domainUser);

                // Each service goes to the insert procedure with its artifact renaming.
                this.Execute(parameters, "cnfg_ServicesInMessageViews_Insert");
            }
        }

        /// <summary>
        /// Inserts the systems in message view.
        /// </summary>
        /// <param name="messageView">The message view.</param>
        private void InsertSystemsInMessageView(MessageView messageView)
        {
            if (messageView.Systems == null)
            {
                return;
            }

            foreach (Model.Config.System system in messageView.Systems)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@systemId", system.SystemId);
                parameters.Add("@messageViewId", messageView.MessageViewId);
                parameters.Add("@artifactRenaming", system.ArtifactRenaming);
                parameters.Add("@domainUser", this.domainUser);

                // Each system goes to the insert procedure with its artifact renaming.
                this.Execute(parameters, "cnfg_SystemsInMessageViews_Insert");
            }
        }

        #endregion Private Methods
    }
}
