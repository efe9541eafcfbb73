/*
 * Loads and saves system records, with their services, transport contracts, message types and
 * endpoints, through Dapper on top of the DynamicDataAccess base. Most reads go through the
 * private Query, which runs a stored procedure over a five-way join and folds the flat rows into
 * an object graph. Select instead hands QueryRaw to the base SelectInternal for SQL text, mapping
 * either services or contracts depending on what the select includes. Insert and Update run inside
 * a TransactionScope together with the CustomFields and CustomMetaDatas writers, then re-read the
 * saved system by id. Delete and Restore send the id, user and correlation id to their own
 * procedures.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Queries;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Libraries.DAL.Config
{
    using System = CYNOVIK.Libraries.Model.Config.System;

    /// <summary>
    /// System in this file means the model type through the alias above, not the .NET namespace,
    /// which is why framework types are written with global::System.
    /// </summary>
    public class Systems : DynamicDataAccess<System>
    {
        #region .ctor
        public Systems(string connectionString, string currentUser)
            : base(connectionString, currentUser, Model.Config.Types.ConfigItemTypes.System)
        {
        }
        #endregion

        #region Selects
        public List<System> Select(ItemSelect select, List<Model.Queries.Interfaces.IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            // QueryRaw is handed over as the callback that runs SQL text with parameters and maps
            // the rows for this type.
            return SelectInternal(select, queryWhere, limitResult, QueryRaw);
        }

        /// <summary>
        /// Picks a mapping from select.Included: all services, all contracts, or otherwise plain
        /// System rows; a mix of services and contracts falls through to the plain read, so neither
        /// collection is filled.
        /// </summary>
        private List<System> QueryRaw(string sql, DynamicParameters p, ItemSelect select)
        {
            System current = null;
            List<System> systems = new List<System>();
            using (SqlConnection conn = GetSqlConnection())
            {
                // With every included item a service, the query joins services; an empty Included
                // list reads flat systems, like a null one.
                if (select.Included != null && select.Included.Any() && select.Included.All(i => i.Type == Model.Config.Types.ConfigItemTypes.Service))
                {
                    using (conn)
                    {
                        // Rows are grouped by consecutive SystemId, so the SQL must return each
                        // system's rows together; e.g. rows (1,A), (1,B), (2,null) give system 1
                        // with services A and B and system 2 with an empty list, while a system
                        // whose rows are split by another system is added twice.
                        conn.Query<System, Service, System>(sql, (sy, s) =>
                        {
                            if (current == null || current.SystemId != sy.SystemId)
                            {
                                sy.Services = new List<Service>();
                                systems.Add(sy);
                                current = sy;
                            }
                            // A null service means the row has no service for this system; the
                            // system stays in the result with an empty list.
                            if (s != null)
                            {
                                current.Services.Add(s);
                            }
                            return current;
                        },
                            param: p, splitOn: "ServiceId", commandType: global::System.Data.CommandType.Text);
                    }
                    return systems;
                }
                if (select.Included != null && select.Included.Any() && select.Included.All(i => i.Type == Model.Config.Types.ConfigItemTypes.Contract))
                {
                    using (conn)
                    {
                        // Same consecutive grouping as the service branch, split at ContractId and
                        // filling Contracts instead.
                        conn.Query<System, Contract, System>(sql, (sy, c) =>
                        {
                            if (current == null || current.SystemId != sy.SystemId)
                            {
                                sy.Contracts = new List<Contract>();
                                systems.Add(sy);
                                current = sy;
                            }
                            if (c != null)
                            {
                                current.Contracts.Add(c);
                            }
                            return current;
                        },
                            param: p, splitOn: "ContractId", commandType: global::System.Data.CommandType.Text);
                    }
                    return systems;
                }
                using (conn)
                {
                    // Flat read: Services and Contracts are not assigned here.
                    return conn.Query<System>(sql, param: p, commandType: global::System.Data.CommandType.Text).ToList();
                }
            }
        }

        public List<System> SelectAll(bool includeDeleted)
        {

            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            // Same procedure as the paged overload, called without paging, filter or ordering
            // parameters.
            return Query(p, "cnfg_Systems_SelectAll");
        }

        public List<System> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {

            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            // filter is skipped only when null or empty, while orderBy is also skipped when it is
            // whitespace, so a filter of spaces is still sent as @s.
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }
            return Query(p, "cnfg_Systems_SelectAll");
        }
          

        public List<System> SelectByMessageViewId(int messageViewId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@includeDeleted", includeDeleted);
            return Query(p, "cnfg_Systems_SelectByMessageViewId");
        }

        public System SelectByServiceId(int serviceId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@serviceId", serviceId);
            // FirstOrDefault keeps the first system if the procedure returns several, and gives
            // null if none.
            System system = Query(p, "cnfg_Systems_SelectByServiceId").FirstOrDefault();
            return system;
        }

        public List<System> SelectByIntegrationId(int integrationId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integrationId);
            p.Add("@includeDeleted", includeDeleted);
            return Query(p, "cnfg_Systems_SelectByIntegrationId");
        }

        #endregion

        #region Insert, Update
        [Obsolete]
        public System Insert(System system)
        {
            // Forwards with a freshly generated sequential correlation id.
            var correlationId = (Guid)SequentialGuid.NewSequentialGuid();
            return Insert(system, correlationId);
        }

        /// <summary>
        /// Inserts a system into the database.
        /// Inserts customfields and metadata for the inserted system.
        /// Transaction.
        /// </summary>
        /// <param name="system">System model to insert</param>
        /// <param name="correlationId">Log correlation id</param>
        /// <returns>Inserted system</returns>
        public System Insert(System system, Guid correlationId)
        {
            // Both helpers share this object's connection string and user, and their
            // WithoutTransaction_ methods are called inside the scope below together with the
            // insert.
            CustomFields customFields = new CustomFields(connectionString, currentUser);
            CustomMetaDatas customMetaDatas = new CustomMetaDatas(connectionString, currentUser);
    
            DynamicParameters p = CreateDefaultInsertUpdateParameters(system, correlationId);

            System systemInserted;
            // TransactionScopeOption.Required joins a caller's ambient transaction if there is
            // one, otherwise starts a new one; if Complete is not reached, the scope rolls back on
            // dispose.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws unless exactly one row comes back, leaving the scope before any
                // custom fields are written.
                systemInserted = Query(p, "cnfg_Systems_Insert").Single();
                // The new id is copied onto the caller's object, which is what the writers below
                // receive, so the caller's model is changed as well.
                system.SystemId = systemInserted.SystemId;

                // Null is passed for the existing items because a just-inserted system has none
                // stored yet.
                customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(system, null, correlationId);
                customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(system, null, correlationId);

                scope.Complete();
            }
            // Re-read after the scope closes so the result goes through the full joined Query;
            // SystemId.Value throws if the insert returned no id.
            return SelectById(systemInserted.SystemId.Value);
        }

        [Obsolete]
        public System Update(System system)
        {
            var correlationId = (Guid)SequentialGuid.NewSequentialGuid();
            return Update(system, correlationId);
        }

        /// <summary>
        /// Updates a system in the database.
        /// Deletes customfields and metadata for the updated system and then inserts the new ones.
        /// Transaction.
        /// </summary>
        /// <param name="system">System model to update</param>
        /// <param name="correlationId">Log correlation id</param>
        /// <returns>Updated system</returns>
        public System Update(System system, Guid correlationId)
        {
            CustomFields customFields = new CustomFields(connectionString, currentUser);
            CustomMetaDatas customMetaDatas = new CustomMetaDatas(connectionString, currentUser);

            DynamicParameters p = CreateDefaultInsertUpdateParameters(system, correlationId);
            // Update also sends the active and deleted flags, which Insert leaves out, so this
            // call sets them from the model.
            p.Add("@systemId", system.SystemId);
            p.Add("@isActive", system.IsActive);
            p.Add("@isDeleted", system.IsDeleted);

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Existing custom fields and metadata are read before the deletes and passed to
                // the insert-or-update calls afterwards, so those calls see what was stored before
                // this update; .Value throws InvalidOperationException if SystemId is null.
                List<CustomField> customFieldsForIRepositoryItem = customFields.SelectBySystemId(system.SystemId.Value);
                List<CustomMetaData> customMetaDatasForIRepositoryItem = customMetaDatas.SelectBySystemId(system.SystemId.Value);
                customFields.WithoutTransaction_DeleteCustomFieldsForIRepositoryItem(system, customFieldsForIRepositoryItem, correlationId);
                customMetaDatas.WithoutTransaction_DeleteCustomMetaDatasForIRepositoryItem(system, customMetaDatasForIRepositoryItem, correlationId);

                // Single throws if the update procedure returns no row or several, so the scope is
                // never completed and the deletes above roll back.
                Query(p, "cnfg_Systems_Update").Single();

                customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(system, customFieldsForIRepositoryItem, correlationId);
                customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(system, customMetaDatasForIRepositoryItem, correlationId);

                scope.Complete();
            }
            return SelectById(system.SystemId.Value);
        }

        /// <summary>
        /// Fields common to insert and update; the id and flags are added by Update only.
        /// </summary>
        private DynamicParameters CreateDefaultInsertUpdateParameters(System system, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", system.Name);
            p.Add("@description", system.Description);
            p.Add("@webSite", system.WebSite);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }
        #endregion

        public int CountAll(bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            // Mirrors the filter handling of the paged SelectAll: only a null or empty filter is
            // left out.
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }
            return Count(p, "cnfg_Systems_CountAll");
        }

        #region IsDeleted

        /// <summary>
        /// Soft delete specific system.
        /// </summary>
        /// <param name="system">System to delete</param>
        /// <param name="correlationId">Correlation id for logging</param>
        public void Delete(System system, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemId", system.SystemId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_Systems_Delete");
        }

        public void Restore(System system, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemId", system.SystemId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_Systems_Restore");
        }
        #endregion

        /// <summary>
        /// Passing true to Obsolete makes any call a compile error; the body only forwards to
        /// SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public System SelectByKey(int systemId)
        {
            return SelectById(systemId);
        }

        public System SelectById(int systemId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemId", systemId);
            // The lookup by id runs the procedure named SelectByKey; FirstOrDefault gives null for
            // an unknown id.
            return Query(p, "cnfg_Systems_SelectByKey").FirstOrDefault();
        }

        public System SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemName", name);
            return Query(p, "cnfg_Systems_SelectByName").FirstOrDefault();
        }

        #region Private
        /// <summary>
        /// Folds the joined rows into systems, their services, each service's transport contracts,
        /// and each contract's message types and endpoints, matching on ids. Example: rows (S1,
        /// Svc10, TC100, MT5, EP7) and (S1, Svc10, TC100, MT6, EP7) give one system, one service
        /// and one contract, with message types 5 and 6 and a single endpoint 7.
        /// </summary>
        private List<System> Query(DynamicParameters p, string procedureName)
        {
            System current = null;
            List<System> systems = new List<System>();
            Service currentService = null;
            TransportContract currentTransportContract = null;
            using (SqlConnection conn = GetSqlConnection())
            {
                // splitOn lists, in order, the first column of Service, TransportContract,
                // MessageType and EndPoint within each row.
                conn.Query<System, Service, TransportContract, MessageType, EndPoint, System>(procedureName, (sy, s, tc, mt, e) =>
                {
                   
                    if (current == null || current.SystemId != sy.SystemId)
                    {
                        // CustomFields starts empty and is not filled by this mapping; Services is
                        // a Collection here, not the List set in QueryRaw.
                        sy.CustomFields = new List<CustomField>();
                        sy.Services = new global::System.Collections.ObjectModel.Collection<Service>();
                        systems.Add(sy);
                        current = sy;
                    }
                    
                    // Contracts attach to currentService, which moves only when a service is first
                    // seen, so the procedure must return each service's rows together.
                    if (s != null && current.Services.All(s2 => s2.ServiceId != s.ServiceId))
                    {
                        s.TransportContracts = new List<TransportContract>();
                        currentService = s;

                        current.Services.Add(currentService);
                    }

                    if(tc != null)
                    {
                        // A new contract starts only when its id differs from the previous row's,
                        // so each contract's rows must be adjacent.
                        if (currentTransportContract == null || currentTransportContract.TransportContractId != tc.TransportContractId)
                        {
                            tc.MessageTypes = new List<MessageType>();
                            tc.EndPoints = new List<EndPoint>();
                            currentTransportContract = tc;
                            currentService.TransportContracts.Add(currentTransportContract);
                        }

                    }
                    
                    // Message types and endpoints are de-duplicated within the current contract
                    // because the join repeats each for every pairing with the other: 3 message
                    // types and 2 endpoints give 6 rows but only 3 and 2 entries.
                    if (mt != null && !currentTransportContract.MessageTypes.Any(mtype => mtype.MessageTypeId == mt.MessageTypeId))
                    {
                        currentTransportContract.MessageTypes.Add(mt);
                    }

                    if (e != null && !currentTransportContract.EndPoints.Any(epoint => epoint.EndPointId == e.EndPointId))
                    {
                        currentTransportContract.EndPoints.Add(e);
                    }

                    return current;
                },
                param: p, splitOn: "ServiceId,TransportContractId,MessageTypeId,EndPointId", commandType: global::System.Data.CommandType.StoredProcedure);
            }
            return systems;
        }
        #endregion

    }
}
