/*
 * Reads and writes integration service records through stored procedures, using Dapper for the
 * queries and its multi-mapping to rebuild nested objects from joined rows. Read methods build a
 * DynamicParameters set and pass it to one of three row readers: Query, QueryLight or QueryRaw.
 * Each reader folds consecutive rows that share a ServiceId into one Service. Insert and Update
 * run inside a TransactionScope, together with the collaborator DALs they create from the same
 * connection string and user. Integrations, service relations, transport contracts, custom fields
 * and custom metadata are written as a diff against the stored state. Every write in one operation
 * carries the same correlation id, and the finished service is re-read by id once the scope
 * completes.
 */
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using Dapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access for Service items, built on the generic DynamicDataAccess base with
    /// ConfigItemTypes.Service. Every method opens its own connection through GetSqlConnection and
    /// calls stored procedures by name, except QueryRaw, which runs SQL text it is given.
    /// </summary>
    public class Services : DynamicDataAccess<Service>
    {
        /// <summary>
        /// Named logger shared by all instances, written to by CanConnectTo when two service
        /// directions cannot be joined.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger("DAL Services");

        public Services(string connectionString, string currentUser) : base(connectionString, currentUser, ConfigItemTypes.Service) { }

        // Assist function for selecting services with paging and sorting
        public List<Service> Select(ItemSelect select, List<Model.Queries.Interfaces.IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            // Passes QueryRaw as the row reader. It matches the (sql, parameters, ItemSelect)
            // shape, so the base method's generated SQL is mapped by this class's multi-mapping
            // rules.
            return SelectInternal(select, queryWhere, limitResult, QueryRaw);
        }

        public IEnumerable<Service> SelectAll(bool includeDeleted)
        {
            var p = new Dapper.DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return this.Query(p, "cnfg_Services_SelectAll");
        }

        public IEnumerable<Service> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "", Direction? direction = null, int? systemId = null)
        {
            var p = new Dapper.DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // Filter is skipped only when null or empty, so a filter of "  " is still sent.
            // orderBy below uses IsNullOrWhiteSpace, so "  " there is dropped.
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (direction.HasValue)
            {
                // Direction is sent as its integer enum value, not its name. The same conversion
                // is used by CountAll and CreateDefaultParameters, and the procedures compare it
                // as a number.
                p.Add("@direction", (int)direction.Value);
            }

            if (systemId.HasValue)
            {
                p.Add("@systemId", systemId.Value);
            }

            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }
            
            return this.Query(p, "cnfg_Services_SelectAll");
        }

        /// <summary>
        /// Count companion to the paged SelectAll. It takes the same filter, direction and system
        /// options under the same rules, but has no page, size or orderBy. A pager can therefore
        /// count with the same criteria it pages with.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "", Direction? direction = null, int? systemId = null)
        {
            var p = new Dapper.DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (direction.HasValue)
            {
                p.Add("@direction", (int)direction.Value);
            }

            if (systemId.HasValue)
            {
                p.Add("@systemId", systemId.Value);
            }

            return this.Count(p, "cnfg_Services_CountAll");
        }

        public IEnumerable<Service> SelectByMessageViewId(int messageViewId, bool includeDeleted)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@includeDeleted", includeDeleted);

            return this.Query(p, "cnfg_Services_SelectByMessageViewId");
        }

        /// <summary>
        /// Light read: QueryLight maps each service with its System only. TransportContracts is
        /// left unset, unlike the full Query readers.
        /// </summary>
        public List<Service> SelectLightByMessageTypeId(int messageTypeId, bool includeDeleted)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@messageTypeId", messageTypeId);
            p.Add("@includeDeleted", includeDeleted);

            return QueryLight(p, "cnfg_Services_SelectLightByMessageTypeId");
        }

        public List<Service> SelectLightByEndPointId(int endPointId, bool includeDeleted)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@endPointId", endPointId);
            p.Add("@includeDeleted", includeDeleted);

            return QueryLight(p, "cnfg_Services_SelectLightByEndPointId");
        }

        public List<Service> SelectByIntegrationId(int integrationId, bool includeDeleted)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@integrationId", integrationId);
            p.Add("@includeDeleted", includeDeleted);

            return this.Query(p, "cnfg_Services_SelectByIntegrationId");
        }

        /// <summary>
        /// Convenience overload that makes a new sequential GUID and uses it as the correlation id
        /// for the whole insert.
        /// </summary>
        public Service Insert(Service service)
        {
            Guid correlationId = VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid();
            return Insert(service, correlationId);
        }

        /// <summary>
        /// Inserts the service row and then all of its links inside one TransactionScope. If any
        /// step throws, scope.Complete is never reached and the scope rolls the writes back when it
        /// is disposed.
        /// </summary>
        public Service Insert(Service service, Guid correlationId)
        {
            CustomFields CustomFieldDAL = new CustomFields(connectionString, currentUser);
            CustomMetaDatas CustomMetaDataDAL = new CustomMetaDatas(connectionString, currentUser);

            Dapper.DynamicParameters parameters = CreateDefaultParameters(service, correlationId);
            Service insertedService;
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // The insert procedure returns the new row through the full Query mapper.
                // FirstOrDefault yields null if nothing comes back, and the next line then fails
                // on the null.
                insertedService = Query(parameters, "cnfg_Services_Insert").FirstOrDefault();
                // The new id is copied onto the caller's object before the link inserts, because
                // every child write below reads service.ServiceId.
                service.ServiceId = insertedService.ServiceId;
                // Null is passed as the "old" list to each link writer, so the helpers treat
                // nothing as already stored and insert every integration, relation, transport
                // contract, custom field and metadata item on the service.
                InsertIntegrationsInService(service, null, correlationId);
                InsertServicesRelations(service, null, null, correlationId);
                InsertOrUpdateTransportContractsInService(service, null, correlationId);
                CustomFieldDAL.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(service, null, correlationId);
                CustomMetaDataDAL.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(service, null, correlationId);
                scope.Complete();
            }

            // Re-reads after the scope is disposed, so the returned object is the stored graph
            // with its database ids, not the caller's input object.
            return SelectById(insertedService.ServiceId.Value);
        }

        /// <summary>
        /// Convenience overload that makes a new sequential GUID and uses it as the correlation id
        /// for the whole update.
        /// </summary>
        public Service Update(Service service)
        {
            Guid correlationId = VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid();
            return Update(service, correlationId);
        }

        /// <summary>
        /// Update is a diff in one transaction. The stored state is loaded first, then links
        /// missing from the new service are deleted, the row is updated, and links missing from the
        /// old state are inserted. A link present in both states is neither deleted nor
        /// re-inserted.
        /// </summary>
        public Service Update(Service service, Guid correlationId)
        {
            Integrations IntegrationDAL = new Integrations(connectionString, currentUser);
            CustomFields CustomFieldDAL = new CustomFields(connectionString, currentUser);
            CustomMetaDatas CustomMetaDataDAL = new CustomMetaDatas(connectionString, currentUser);

            Dapper.DynamicParameters parameters = CreateDefaultParameters(service, correlationId);
            // The update procedure also takes id, deletion and active flags, which
            // CreateDefaultParameters leaves out because the insert does not send them.
            parameters.Add("@serviceId", service.ServiceId);
            parameters.Add("@isDeleted", service.IsDeleted);
            parameters.Add("@isActive", service.IsActive);

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Before-state is read inside the scope, so these reads take part in the same
                // transaction as the writes that follow.
                Service beforeService = this.SelectById(service.ServiceId.Value);
                List<Model.Config.Integration> integrations = IntegrationDAL.SelectByServiceId(service.ServiceId.Value, true);
                // Relations are read twice: once for links across systems (withinSystem false) and
                // once for links inside the same system (true). Deleted rows are included in both
                // reads.
                List<Service> oldServiceRelations = SelectServiceRelations(service, false, true);
                List<Service> oldServiceRelationsWithinSystem = SelectServiceRelations(service, true, true);
                List<Model.Config.CustomField> beforeCustomFields = CustomFieldDAL.SelectByServiceId(service.ServiceId.Value);
                List<Model.Config.CustomMetaData> beforeCustomMetaDatas = CustomMetaDataDAL.SelectByServiceId(service.ServiceId.Value);

                DeleteIntegrationsInService(service, integrations, correlationId);
                DeleteServicesRelations(service, oldServiceRelations, oldServiceRelationsWithinSystem, correlationId);
                // Removed transport contracts are found from the contracts already loaded on
                // beforeService by the full Query mapper.
                DeleteTransportContractsInService(service, beforeService.TransportContracts, correlationId);
                CustomFieldDAL.WithoutTransaction_DeleteCustomFieldsForIRepositoryItem(service, beforeCustomFields, correlationId);
                CustomMetaDataDAL.WithoutTransaction_DeleteCustomMetaDatasForIRepositoryItem(service, beforeCustomMetaDatas, correlationId);
                // Single throws unless the procedure returns exactly one row. A missing or
                // duplicated service therefore aborts the transaction before any link is
                // re-inserted.
                Query(parameters, "cnfg_Services_Update").Single();

                // The old lists passed here mark what already exists, so only new links are
                // inserted. Transport contracts differ: every contract on the service is re-sent
                // as an update or an insert.
                InsertIntegrationsInService(service, integrations, correlationId);
                InsertServicesRelations(service, oldServiceRelations, oldServiceRelationsWithinSystem, correlationId);
                InsertOrUpdateTransportContractsInService(service, beforeService.TransportContracts, correlationId);
                CustomFieldDAL.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(service, beforeCustomFields, correlationId);
                CustomMetaDataDAL.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(service, beforeCustomMetaDatas, correlationId);

                scope.Complete();
            }
            return SelectById(service.ServiceId.Value);
        }
        
        private Dapper.DynamicParameters CreateDefaultParameters(Service service, Guid correlationId)
        {
            Dapper.DynamicParameters parameters = new Dapper.DynamicParameters();
            parameters.Add("@name", service.Name);
            parameters.Add("@description", service.Description);
            parameters.Add("@webSite", service.WebSite);
            parameters.Add("@direction", (int)service.Direction);
            parameters.Add("@systemId", service.System?.SystemId);
            parameters.Add("@domainUser", this.currentUser);
            parameters.Add("@correlationId", correlationId);

            return parameters;
        }

        /// <summary>
        /// Reads the services linked to this one. A null withinSystem returns an empty list without
        /// querying.
        /// </summary>
        public List<Service> SelectServiceRelations(Service service, bool? withinSystem, bool includeDeleted)
        {
            if (!withinSystem.HasValue)
            {
                return new List<Service>();
            }

            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@withinSystem", withinSystem);

            // The service's own id goes into the parameter matching its direction: receive kinds
            // as @receiveServiceId, send kinds as @sendServiceId.
            if (service.Direction == Direction.Receive || service.Direction == Direction.TwoWayReceive)
            {
                p.Add("@receiveServiceId", service.ServiceId);
            }
            else if (service.Direction == Direction.Send || service.Direction == Direction.TwoWaySend)
            {
                p.Add("@sendServiceId", service.ServiceId);
            }
            else
            {
                // Any other direction has no relation side, so it gets an empty list instead of a
                // query.
                return new List<Service>();
            }

            return Query(p, "cnfg_ServicesRelations_Select").ToList();
        }

        /// <summary>
        /// Executes only the delete procedure. Links, contracts and custom data are not touched
        /// here, and what the procedure does with them is not set by this code.
        /// </summary>
        public void Delete(Service service, Guid correlationId)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@serviceId", service.ServiceId);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_Services_Delete");
        }
        
        /// <summary>
        /// Counterpart of Delete: it runs the restore procedure with the same id, user and
        /// correlation id parameters.
        /// </summary>
        public void Restore(Service service, Guid correlationId)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@serviceId", service.ServiceId);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_Services_Restore");
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any call to it fails at compile time. It only
        /// remains as a pointer to SelectById.
        /// </summary>
        [System.Obsolete("Use SelectById", true)]
        public Service SelectByKey(int? serviceId)
        {
            return SelectById(serviceId.Value);
        }

        /// <summary>
        /// Full-graph read of one service, or null when the procedure returns no rows.
        /// </summary>
        public Service SelectById(int serviceId)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@serviceId", serviceId);

            // Because Query folds rows by ServiceId, FirstOrDefault takes the first whole service,
            // not just the first row.
            return Query(p, "cnfg_Services_SelectByKey").FirstOrDefault();
        }

        public Service SelectByName(string name)
        {
            Dapper.DynamicParameters p = new Dapper.DynamicParameters();
            p.Add("@serviceName", name);

            return Query(p, "cnfg_Services_SelectByName").FirstOrDefault();
        }
        
        /// <summary>
        /// Reader for SQL text built elsewhere. The shape of the result depends on the
        /// ItemSelect.Included list: only Systems, only Contracts, or anything else.
        /// </summary>
        private List<Service> QueryRaw(string sql, Dapper.DynamicParameters p, ItemSelect select)
        {
            Service current = null;
            List<Service> services = new List<Service>();

            using (SqlConnection conn = GetSqlConnection())
            {
                // An empty Included list reads flat services, like a null one.
                if (select.Included != null && select.Included.Any() && select.Included.All(i => i.Type == ConfigItemTypes.System))
                {
                    // System branch: each row carries one service and its system. A service is
                    // kept only on its first row, so rows for one service must be adjacent. For
                    // example, ids 1,1,2 give two services, but ids 1,2,1 would give three.
                    conn.Query<Service, Model.Config.System, Service>(
                        sql,
                        (s, sy) =>
                        {
                            if ((current == null) || (current.ServiceId != s.ServiceId))
                            {
                                s.System = sy;

                                services.Add(s);
                                current = s;
                            }

                            return current;
                        },
                        p,
                        splitOn: "SystemId");
                }
                else if (select.Included != null && select.Included.Any() && select.Included.All(i => i.Type == ConfigItemTypes.Contract))
                {
                    // Contract branch: a service starts with an empty Contracts list on its first
                    // row. Each later row with the same ServiceId adds its contract. For ids 4,4,5
                    // with contracts A, B and none, service 4 gets A and B, and service 5 gets an
                    // empty list.
                    conn.Query<Service, Contract, Service>(
                        sql,
                        (s, c) =>
                        {
                            if ((current == null) || (current.ServiceId != s.ServiceId))
                            {
                                s.Contracts = new List<Contract>();

                                services.Add(s);
                                current = s;
                            }

                            // A null contract means the service row had no joined contract. It
                            // still yields the service, but adds nothing to the list.
                            if (c != null)
                            {
                                current.Contracts.Add(c);
                            }

                            return current;
                        },
                        p,
                        splitOn: "ContractId");
                }
                else
                {
                    // A null Included list, or one that mixes types, reads plain services. This
                    // returns early from inside the using block, so the shared services list is
                    // unused on this path.
                    return conn.Query<Service>(sql, p).ToList();
                }
            }

            return services;
        }
        
        /// <summary>
        /// Runs a stored procedure that returns services joined to their System. The rows are
        /// grouped by adjacent ServiceId in the same way as in QueryRaw.
        /// </summary>
        private List<Service> QueryLight(Dapper.DynamicParameters p, string procedureName)
        {
            Service current = null;
            List<Service> services = new List<Service>();

            using (SqlConnection conn = GetSqlConnection())
            {
                conn.Query<Service, Model.Config.System, Service>(
                    procedureName,
                    (s, sy) =>
                    {
                        if ((current == null) || (current.ServiceId != s.ServiceId))
                        {
                            s.System = sy;

                            services.Add(s);
                            current = s;
                        }

                        // The lambda's return value is not used for the result. The list filled
                        // above is returned instead, so returning s for duplicate rows has no
                        // effect on it.
                        return s;
                    },
                    p,
                    commandType: CommandType.StoredProcedure,
                    splitOn: "SystemId");
            }


            return services;
        }

        /// <summary>
        /// Main reader for the full graph. Each row holds a service, its system, one transport
        /// contract, one endpoint with its type and log agent, and one message type. Rows are
        /// folded into services, then into transport contracts by TransportContractId, then into
        /// distinct endpoints and message types.
        /// </summary>
        private List<Service> Query(Dapper.DynamicParameters p, string procedureName)
        {
            Service current = null;
            TransportContract currentTransportContract = null;

            List<Service> services = new List<Service>();

            using (SqlConnection conn = GetSqlConnection())
            {
                // Seven types are mapped, so the splitOn list names the first column of each of
                // the six types after Service, in the same order as the generic arguments.
                conn.Query<Service, Model.Config.System, TransportContract, EndPoint, EndPointType, LogAgent, MessageType, Service>(
                    procedureName,
                    (s, sy,tc,e,ept,las,mt) =>
                    {

                        // A new ServiceId starts a new service with an empty TransportContracts
                        // list. Later rows for it only add contracts and children.
                        if ((current == null) || (current.ServiceId != s.ServiceId))
                        {
                            s.TransportContracts = new List<TransportContract>();
                            s.System = sy;
                            services.Add(s);
                            current = s;
                        }

                        if (tc != null)
                        {
                            // A contract is started only when its id differs from the last one
                            // seen, so the rows for one contract must also be adjacent.
                            if ((currentTransportContract == null) || (currentTransportContract.TransportContractId != tc.TransportContractId))
                            {
                                tc.MessageTypes = new List<MessageType>();
                                tc.EndPoints = new List<EndPoint>();
                                currentTransportContract = tc;
                                current.TransportContracts.Add(currentTransportContract);
                            }
                        }

                        // The same message type or endpoint can appear on many rows of one
                        // contract. The Any checks keep each id once. For example, rows (E1,M1),
                        // (E1,M2), (E2,M1) give endpoints E1, E2 and message types M1, M2.
                        if (mt != null && !currentTransportContract.MessageTypes.Any(mtype=>mtype.MessageTypeId==mt.MessageTypeId))
                        {
                            currentTransportContract.MessageTypes.Add(mt);
                        }
                        
                        if (e != null && !currentTransportContract.EndPoints.Any(epoint => epoint.EndPointId == e.EndPointId))
                        {
                            // Endpoint type and log agent are attached from the row that first
                            // brings the endpoint. Later rows for the same endpoint are ignored.
                            e.EndPointType = ept;
                            e.LogAgent = las;
                            currentTransportContract.EndPoints.Add(e);
                        }

                        return s;
                    },
                      p,
                      commandType: CommandType.StoredProcedure,
                      splitOn: "SystemId,TransportContractId,EndPointId,EndPointTypeId,LogAgentId,MessageTypeId,");
            }
            return services;
        }
        
        /// <summary>
        /// Deletes the service-to-integration links that exist in oldIntegrations but not in
        /// service.Integrations, matched by IntegrationComparer. A null Integrations is replaced
        /// with an empty list, so every old link is removed.
        /// </summary>
        private void DeleteIntegrationsInService(Service service, List<Model.Config.Integration> oldIntegrations, Guid correlationId)
        {
            if (service.Integrations == null)
            {
                service.Integrations = new List<Model.Config.Integration>();
            }

            // ToList takes a snapshot of the difference before any delete runs.
            foreach (Model.Config.Integration oldIntegration in oldIntegrations.Except(service.Integrations, new IntegrationComparer()).ToList())
            {
                Dapper.DynamicParameters p = new Dapper.DynamicParameters();
                p.Add("@integrationId", oldIntegration.IntegrationId);
                p.Add("@serviceId", service.ServiceId);
                p.Add("@domainUser", this.currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_ServicesInIntegrations_Delete");
            }
        }

        /// <summary>
        /// Inserts links for integrations on the service that are not already in oldIntegrations. A
        /// null or empty Integrations inserts nothing. A null old list means every integration is
        /// inserted.
        /// </summary>
        private void InsertIntegrationsInService(Service service, List<Model.Config.Integration> oldIntegrations, Guid correlationId)
        {
            if (service.Integrations == null || service.Integrations.Count == 0)
            {
                return;
            }

            if (oldIntegrations == null)
            {
                oldIntegrations = new List<Model.Config.Integration>();
            }

            foreach (Model.Config.Integration integration in service.Integrations)
            {
                Dapper.DynamicParameters p = new Dapper.DynamicParameters();
                p.Add("@integrationId", integration.IntegrationId);
                p.Add("@serviceId", service.ServiceId);
                p.Add("@domainUser", this.currentUser);
                p.Add("@correlationId", correlationId);

                // The parameters are built for every integration, but the procedure runs only when
                // the comparer finds no matching old link.
                if (!oldIntegrations.Contains(integration, new IntegrationComparer()))
                {
                    Execute(p, "cnfg_ServicesInIntegrations_Insert");
                }
            }
        }

        /// <summary>
        /// Deletes, through the TransportContracts DAL, every old contract whose id is missing from
        /// the service's current list. A null list on the service is set to empty, so all old
        /// contracts are deleted.
        /// </summary>
        private void DeleteTransportContractsInService(Service service, List<TransportContract> oldTransportContracts, Guid correlationId)
        {
            if (service.TransportContracts == null)
            {
                service.TransportContracts = new List<TransportContract>();
            }

            List<TransportContract> transportContractsToDelete = oldTransportContracts.Except(service.TransportContracts, new TransportContract_Id_Comparer()).ToList();
            TransportContracts transportContractsDAL = new TransportContracts(connectionString, currentUser);
            foreach (TransportContract transportContract in transportContractsToDelete)
            {
                transportContractsDAL.WithoutTransaction_Delete(transportContract, correlationId);
            }
        }
        
        /// <summary>
        /// Writes every contract on the service. One with an id is updated, and one without an id
        /// is inserted. The old list is normalised but not read, so unchanged contracts are still
        /// sent as updates.
        /// </summary>
        private void InsertOrUpdateTransportContractsInService(Service service, List<TransportContract> oldTransportContracts, Guid correlationId)
        {
            if (service.TransportContracts == null || service.TransportContracts.Count == 0)
            {
                return;
            }

            if (oldTransportContracts == null)
            {
                oldTransportContracts = new List<TransportContract>();
            }

            TransportContracts transportContractDAL = new TransportContracts(connectionString, currentUser);
            foreach (TransportContract transportContract in service.TransportContracts)
            {
                // Each contract is pointed back at this service before it is written. After an
                // Insert, that service carries the newly assigned ServiceId.
                transportContract.Service = service;

                if (transportContract.TransportContractId.HasValue)
                {
                    transportContractDAL.WithoutTransaction_Update(transportContract, correlationId);
                }
                else
                {
                    transportContractDAL.WithoutTransaction_Insert(transportContract, correlationId);
                }
            }
        }

        /// <summary>
        /// Picks which relation collection is the cross-system side from the service's direction.
        /// For receive kinds, Inbound is outside and Outbound is inside; for send kinds it is the
        /// other way round. Old relations missing from each side are then deleted.
        /// </summary>
        private void DeleteServicesRelations(Service service, List<Service> oldServiceRelations, List<Service> oldServiceRelationsWithinSystem, Guid correlationId)
        {
            ICollection<Service> serviceRelationsOutsideSystem;
            ICollection<Service> serviceRelationsInsideSystem;
            if (service.Direction == Direction.Receive || service.Direction == Direction.TwoWayReceive)
            {
                serviceRelationsOutsideSystem = service.ServiceRelationsInbound;
                serviceRelationsInsideSystem = service.ServiceRelationsOutbound;
            }
            else if (service.Direction == Direction.Send || service.Direction == Direction.TwoWaySend)
            {
                serviceRelationsOutsideSystem = service.ServiceRelationsOutbound;
                serviceRelationsInsideSystem = service.ServiceRelationsInbound;
            }
            else
            {
                // Any other direction compares against empty lists, so every old relation on both
                // sides is deleted.
                serviceRelationsOutsideSystem = new List<Service>();
                serviceRelationsInsideSystem = new List<Service>();
            }

            List<Service> serviceRelationsOutsideSystemToDelete = oldServiceRelations.Except(serviceRelationsOutsideSystem, new Service_Id_Comparer()).ToList();
            DeleteServiceRelationsInList(service, false, serviceRelationsOutsideSystemToDelete, correlationId);

            List<Service> serviceRelationsWithinSystemToDeleted = oldServiceRelationsWithinSystem.Except(serviceRelationsInsideSystem, new Service_Id_Comparer()).ToList();
            DeleteServiceRelationsInList(service, true, serviceRelationsWithinSystemToDeleted, correlationId);
        }

        /// <summary>
        /// Deletes each listed relation, putting the ids in send/receive order by the service's
        /// direction. For example, a Send service 5 with relation 9 deletes the pair send=5,
        /// receive=9.
        /// </summary>
        private void DeleteServiceRelationsInList(Service service, bool withinSystem, List<Service> serviceRelationsToDelete, Guid correlationId)
        {
            foreach (Service serviceRelationOutsideSystemToDelete in serviceRelationsToDelete)
            {
                int? sendServiceId;
                int? receiveServiceId;

                if (service.Direction == Direction.Send || service.Direction == Direction.TwoWaySend)
                {
                    sendServiceId = service.ServiceId;
                    receiveServiceId = serviceRelationOutsideSystemToDelete.ServiceId;
                }
                else if (service.Direction == Direction.Receive || service.Direction == Direction.TwoWayReceive)
                {
                    sendServiceId = serviceRelationOutsideSystemToDelete.ServiceId;
                    receiveServiceId = service.ServiceId;
                }
                else
                {
                    // Thrown only when the list is non-empty. An empty list never reaches this
                    // check.
                    throw new Exception("Direction must be send or receive to be able to connect services");
                }

                Dapper.DynamicParameters p = new Dapper.DynamicParameters();
                p.Add("@sendServiceId", sendServiceId);
                p.Add("@receiveServiceId", receiveServiceId);
                p.Add("@withinSystem", withinSystem);
                p.Add("@domainUser", this.currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_ServicesRelations_Delete");
            }
        }
        
        /// <summary>
        /// Chooses the relation sides from the within-system flags, not from Direction. With
        /// IsOutboundWithinSystem true, Inbound is outside and Outbound is inside; with
        /// IsInboundWithinSystem true, the sides swap.
        /// </summary>
        private void InsertServicesRelations(Service service, List<Service> oldServiceRelations, List<Service> oldServiceRelationsWithinSystem, Guid correlationId)
        {
            ICollection<Service> serviceRelationsOutsideSystem;
            ICollection<Service> serviceRelationsInsideSystem;
            if (service.IsOutboundWithinSystem == true)
            {
                serviceRelationsOutsideSystem = service.ServiceRelationsInbound;
                serviceRelationsInsideSystem = service.ServiceRelationsOutbound;
            }
            else if (service.IsInboundWithinSystem == true)
            {
                serviceRelationsOutsideSystem = service.ServiceRelationsOutbound;
                serviceRelationsInsideSystem = service.ServiceRelationsInbound;
            }
            else
            {
                // With neither flag true, the service may have no relations at all. If it has
                // none, nothing is written.
                if ((service.ServiceRelationsInbound != null && service.ServiceRelationsInbound.Count>0) || (service.ServiceRelationsOutbound != null && service.ServiceRelationsOutbound.Count>0))
                {
                    throw new Exception("A Service with direction Unknown or None can't have any relations to other services");
                }

                return;
            }

            //Throws exception if test does not pass
            service.TestServiceRelations();

            // The old lists are passed by ref, so when a list is null the empty list created by
            // the callee replaces the local variable.
            InsertServiceRelationsInList(service, false, serviceRelationsOutsideSystem, ref oldServiceRelations, correlationId);
            InsertServiceRelationsInList(service, true, serviceRelationsInsideSystem, ref oldServiceRelationsWithinSystem, correlationId);
        }

        /// <summary>
        /// Returns the model's own CanConnectTo result. When it fails, an error is logged, with
        /// wording for same-system or cross-system links chosen by withinSystem.
        /// </summary>
        private static bool CanConnectTo(Service source, Service target, bool withinSystem)
        {
            if (!source.CanConnectTo(target))
            {
                if (!withinSystem)
                {
                    string msg = $"Repository binding can not connect service direction {source.Direction} with {target.Direction}. Only Send to Receive or Two Way Send to Two Way Receive is allowed!";
                    log.Error(msg);
                }
                else
                {
                    string msg = $"Repository binding can not connect service direction {source.Direction} with {target.Direction} in the same system. Only Receive/Two Way Receive to Send/Two Way Send is allowed!";
                    log.Error(msg);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts each relation as a send/receive id pair after checking the two directions. A
        /// direction pair that does not fit throws at once, before any further relation in the loop
        /// is written.
        /// </summary>
        private void InsertServiceRelationsInList(Service service, bool withinSystem, ICollection<Service> serviceRelations, ref List<Service> oldServiceRelations, Guid correlationId)
        {
            if (serviceRelations == null || serviceRelations.Count == 0)
            {
                return;
            }

            if (oldServiceRelations == null)
            {
                oldServiceRelations = new List<Service>();
            }

            foreach (Service serviceRelation in serviceRelations)
            {
                int? sendServiceId = null;
                int? receiveServiceId = null;

                // Outside the system, the within-system flags say which side sends. If
                // IsOutboundWithinSystem is false, the service sends; otherwise, if
                // IsInboundWithinSystem is false, the related service sends.
                if (!withinSystem)
                {
                    // The flags are nullable and compared with == false, so a null flag matches
                    // neither branch. The ids then stay null and the check further down throws.
                    if (service.IsOutboundWithinSystem == false)
                    {
                        // Allowed cross-system pairs are Send to Receive and TwoWaySend to
                        // TwoWayReceive. Plain and two-way kinds cannot be mixed.
                        if ((service.Direction == Direction.Send && serviceRelation.Direction == Direction.Receive) || (service.Direction == Direction.TwoWaySend && serviceRelation.Direction == Direction.TwoWayReceive))
                        {
                            sendServiceId = service.ServiceId;
                            receiveServiceId = serviceRelation.ServiceId;
                        }
                        else
                        {
                            throw new Exception($"Service relation can not be setup in this way. Should be (Send -> Receive || Two Way Send -> Two Way Receive). Source Service {service.Name} has direction {service.Direction} and target Service {serviceRelation.Name} has direction {serviceRelation.Direction}");
                        }
                    }
                    else if (service.IsInboundWithinSystem == false)
                    {
                        if ((serviceRelation.Direction == Direction.Send && service.Direction == Direction.Receive) || (serviceRelation.Direction == Direction.TwoWaySend && service.Direction == Direction.TwoWayReceive))
                        {
                            sendServiceId = serviceRelation.ServiceId;
                            receiveServiceId = service.ServiceId;
                        }
                        else
                        {
                            throw new Exception($"Service relation can not be setup in this way. Should be (Send -> Receive || Two Way Send -> Two Way Receive). Source Service {serviceRelation.Name} has direction {serviceRelation.Direction} and target Service {service.Name} has direction {service.Direction}");
                        }
                    }
                }
                else
                {
                    // Inside one system the pairing is reversed: one side must be a receive kind
                    // and the other a send kind. The send kind's id is stored as @sendServiceId.
                    if (service.IsOutboundWithinSystem == true)
                    {
                        if ((service.Direction == Direction.Receive || service.Direction == Direction.TwoWayReceive) && (serviceRelation.Direction == Direction.Send || serviceRelation.Direction == Direction.TwoWaySend))
                        {
                            sendServiceId = serviceRelation.ServiceId;
                            receiveServiceId = service.ServiceId;
                        }
                        else
                        {
                            throw new Exception($"Service relation can not be setup in this way. Should be (Receive or Two Way Receive -> Send or Two Way Send). Source Service {service.Name} has direction {service.Direction} and target Service {serviceRelation.Name} has direction {serviceRelation.Direction}");
                        }
                    }
                    else if (service.IsInboundWithinSystem == true)
                    {
                        if ((serviceRelation.Direction == Direction.Receive || serviceRelation.Direction == Direction.TwoWayReceive) && (service.Direction == Direction.Send || service.Direction == Direction.TwoWaySend))
                        {
                            sendServiceId = service.ServiceId;
                            receiveServiceId = serviceRelation.ServiceId;
                        }
                        else
                        {
                            throw new Exception($"Service relation can not be setup in this way. Should be (Receive or Two Way Receive -> Send or Two Way Send). Source Service {serviceRelation.Name} has direction {serviceRelation.Direction} and target Service {service.Name} has direction {service.Direction}");
                        }
                    }
                }

                // This check catches every path that set no ids, such as flags that are null or
                // match neither branch.
                if (!sendServiceId.HasValue || !receiveServiceId.HasValue)
                {
                    throw new Exception("Direction for related services can not be setup in this way!");
                }

                Dapper.DynamicParameters p = new Dapper.DynamicParameters();
                p.Add("@sendServiceId", sendServiceId);
                p.Add("@receiveServiceId", receiveServiceId);
                p.Add("@withinSystem", withinSystem);
                p.Add("@domainUser", this.currentUser);
                p.Add("@correlationId", correlationId);

                // Only relations not found among the stored ones, by Service_Id_Comparer, are
                // inserted, so links kept across an Update are not duplicated.
                if (!oldServiceRelations.Contains(serviceRelation, new Service_Id_Comparer()))
                {
                    Execute(p, "cnfg_ServicesRelations_Insert");
                }
            }
        }
    }
}
