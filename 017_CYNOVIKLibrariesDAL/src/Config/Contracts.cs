/*
 * Reads and writes contract records through stored procedures with Dapper, and builds contract
 * objects from flat joined result rows together with their system, service, transport contract,
 * endpoints, message types and integrations. Reads go through Query, QueryLight or QueryRaw. Each
 * of these merges consecutive rows that share a ContractId into one object, so the procedures must
 * return each contract's rows next to each other. Insert and Update run inside a TransactionScope
 * and call the transport contract, custom field, custom metadata and integration link steps in a
 * fixed order, so the contract key exists before dependent rows are written. Update compares old
 * and new integrations to remove dropped links and add new ones.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.DAL.Config
{
	/// <summary>
	/// Data access for contracts, bound in the base class to ConfigItemTypes.Contract; the
	/// inherited connectionString and currentUser are passed on to every sibling accessor it
	/// creates.
	/// </summary>
	public class Contracts : DynamicDataAccess<Contract>
	{
		public Contracts(string	connectionString, string currentUser): base(connectionString, currentUser, ConfigItemTypes.Contract)
		{
		}
        
		/// <summary>
		/// The base SelectInternal supplies the SQL text and parameters and hands them to QueryRaw,
		/// which turns the result rows into contracts.
		/// </summary>
		public List<Contract> Select(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
		{
			return this.SelectInternal(select, queryWhere, limitResult, this.QueryRaw);
		}

		/// <summary>
		/// Runs ad hoc SQL text rather than a stored procedure; the shape of the mapping depends on
		/// what the select asks to include.
		/// </summary>
		private List<Contract> QueryRaw(string sql, DynamicParameters p, ItemSelect @select)
		{
			Contract current = null;
			var tree = new List<Contract>();

			using (var conn = this.GetSqlConnection())
			{
                // A null Included list skips straight to the plain contract mapping below.
                if (select.Included != null)
                {
                    // query contracts included with services
                    if (select.Included.Any() && select.Included.All(i => i.Type == ConfigItemTypes.WcfTransportContract))
                    {
                        // Only the first include's nested list is inspected; because All is true
                        // on an empty list, an empty nested Included list also reaches the
                        // exception.
                        var wcfTransportContractIncludedSelect = select.Included.First();
                        if (wcfTransportContractIncludedSelect.Included != null)
                        {
                            if (wcfTransportContractIncludedSelect.Included.All(i => i.Type == ConfigItemTypes.QueuePair))
                            {
                                throw new System.NotImplementedException("Transport Contracts include is not implemented");
                            }
                        }

                        // Columns from ServiceId onward fill the Service; everything before it
                        // fills the Contract.
                        conn.Query<Contract, Service, Contract>(
                            sql,
                            (c, ser) =>
                            {
                                // A new contract starts only when the id changes from the previous
                                // row, so rows with ids 5,5,7 give two contracts, while 5,7,5 give
                                // three.
                                if (current == null || current.ContractId != c.ContractId)
                                {
                                    c.Service = ser;
                                    tree.Add(c);
                                    current = c;
                                }

                                return current;
                            },
                            p,
                            null,
                            true,
                            "ServiceId",
                            null,
                            CommandType.Text);

                        return tree;
                    }
                }

				var x = conn.Query<Contract>(
					sql,
					p,
					null,
					true,
					null,
					CommandType.Text).ToList();
				return x;
			}
		}

		/// <summary>
		/// Unpaged variant that returns the full object graph built by Query.
		/// </summary>
		public List<Contract> SelectAll(bool includeDeleted)
		{
			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);
			return Query(p, "cnfg_Contracts_SelectAll");
		}

		/// <summary>
		/// Optional filters are added only when set, so omitted ones are not sent at all; filter is
		/// skipped only when empty, while orderBy is also skipped when it is whitespace.
		/// </summary>
		public List<Contract> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "", int? systemId = null, int? serviceId = null, int? transportContractId = null)
		{
			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);
			p.Add("@numberOfItems", numberOfItems);
			p.Add("@page", page);

			if (!string.IsNullOrEmpty(filter))
				p.Add("@filter", filter);
			
			if (systemId != null)
				p.Add("@systemId", systemId.Value);

			if (serviceId != null)
				p.Add("@serviceId", serviceId.Value);

			if (transportContractId != null)
				p.Add("@transportContractId", transportContractId.Value);

			if (!string.IsNullOrWhiteSpace(orderBy))
				p.Add("@orderBy", orderBy);

			return Query(p, "cnfg_Contracts_SelectAll");
		}

		/// <summary>
		/// The Light selects map only each contract and its system through QueryLight, without
		/// transport contract, endpoints or integrations.
		/// </summary>
		public List<Contract> SelectLightByServiceId(int serviceId)
		{
			var p = new DynamicParameters();
			p.Add("@serviceId", serviceId);
			return QueryLight(p, "cnfg_Contracts_SelectLightByServiceId");
		}

		public List<Contract> SelectLightBySystemId(int systemId)
		{
			var p = new DynamicParameters();
			p.Add("@systemId", systemId);
			return QueryLight(p, "cnfg_Contracts_SelectLightBySystemId");
		}

		public List<Contract> SelectLightByIntegrationId(int integrationId)
		{
			var p = new DynamicParameters();
			p.Add("@integrationId", integrationId);
			return QueryLight(p, "cnfg_Contracts_SelectLightByIntegrationId");
		}
        
		/// <summary>
		/// Marked obsolete with error set to true, so any call to it fails to compile; a null
		/// contractId would throw at .Value.
		/// </summary>
		[System.Obsolete("Use SelectById", true)]
		public Contract SelectByKey(int? contractId)
		{
			return SelectById(contractId.Value);
		}
		
		/// <summary>
		/// Returns null when the procedure returns no rows.
		/// </summary>
		public Contract SelectById(int contractId)
		{
			var p = new DynamicParameters();
			p.Add("@contractId", contractId);
			return Query(p, "cnfg_Contracts_SelectByKey").FirstOrDefault();
		}

		public Contract SelectByName(string name)
		{
			var p = new DynamicParameters();
			p.Add("@contractName", name);
			return Query(p, "cnfg_Contracts_SelectByName").FirstOrDefault();
		}

		/// <summary>
		/// Creates the transport contract first, because its new id is a parameter of the contract
		/// insert; then the contract; then the rows that need the new ContractId.
		/// </summary>
		public Contract Insert(Contract contract, System.Guid correlationId)
		{
			var transportContracts = new TransportContracts(this.connectionString, this.currentUser);
			var customFields = new CustomFields(this.connectionString, this.currentUser);
			var customMetaDatas = new CustomMetaDatas(this.connectionString, this.currentUser);

			var p = CreateDefaultParameters(contract, correlationId);
			Contract c;

			// Required joins an ambient transaction or starts one; if Complete is never reached,
			// disposing the scope rolls back every write made inside it.
			using (var ts = new TransactionScope(TransactionScopeOption.Required))
			{
				// insert contained objects
                var transportContract = transportContracts.WithoutTransaction_Insert(contract.TransportContract, correlationId);

                p.Add("@transportContractId", transportContract.TransportContractId);

				// insert into pimsContracts & related one-to-many collections
				// get the key for the new contract, adding it to the input object
				c = Query(p, "cnfg_Contracts_Insert").Single();
				contract.ContractId = c.ContractId;

				// insert integrations using the new contractId
				InsertIntegrationsInContract(contract, null, correlationId);

				// insert CustomFields and CustomMetaDatas for the item
				customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(contract, null, correlationId);
				// A null existing list is passed for both helpers, since a new contract has no
				// earlier custom fields or metadata.
				customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(contract, null, correlationId);

				// complete the transaction
				ts.Complete();
			}

			// Reread after the scope is disposed, so the caller gets the committed state with all
			// joined children rather than the input object.
			return this.SelectById(c.ContractId.Value);
		}

		/// <summary>
		/// Loads the current custom fields, metadata and integration links before changing
		/// anything, so that each can be compared with the new values.
		/// </summary>
		public Contract Update(Contract contract, System.Guid correlationId)
		{
            var transportContracts = new TransportContracts(this.connectionString, this.currentUser);
            var customFields = new CustomFields(this.connectionString, this.currentUser);
			var customMetaDatas = new CustomMetaDatas(this.connectionString, this.currentUser);

			var p = CreateDefaultParameters(contract, correlationId); 
			p.Add("@contractId", contract.ContractId);
			p.Add("@isActive", contract.IsActive);
			p.Add("@isDeleted", contract.IsDeleted);

			using (var ts = new TransactionScope(TransactionScopeOption.Required))
			{
                // ContractId must be set; a null id throws here, before any write.
                var cfs = customFields.SelectByContractId(contract.ContractId.Value);
                var cmds = customMetaDatas.SelectByContractId(contract.ContractId.Value);

				// get old integrations to determine those that need to be deleted
				var integrations = new Integrations(this.connectionString, this.currentUser);
				// The true argument is passed through to SelectByContractId when fetching the
				// current links.
				var oldIntegrations = integrations.SelectByContractId(contract.ContractId.Value, true);
				// Links that are no longer in contract.Integrations are removed before the
				// contract row is updated.
				DeleteIntegrationsInContract(contract, oldIntegrations, correlationId);

				// delete CustomFields and CustomMetaDatas for the item
				customFields.WithoutTransaction_DeleteCustomFieldsForIRepositoryItem(contract, cfs, correlationId);
				customMetaDatas.WithoutTransaction_DeleteCustomMetaDatasForIRepositoryItem(contract, cmds, correlationId);

                // update contract
                Query(p, "cnfg_Contracts_Update").FirstOrDefault();

				// insert integrations using the contractId
				InsertIntegrationsInContract(contract, oldIntegrations, correlationId);
				// Unlike Insert, the transport contract is updated after the contract row, and its
				// id is not sent as a parameter.
				transportContracts.WithoutTransaction_Update(contract.TransportContract, correlationId);

				// insert CustomFields and CustomMetaDatas for the item
				customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(contract, cfs, correlationId);
				// Passing the lists read before the deletes lets the helpers compare against what
				// existed when the update began.
				customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(contract, cmds, correlationId);
				
				ts.Complete();
			}
			// Returns the caller's object as given, not a fresh read as Insert does.
			return contract;
		}

		/// <summary>
		/// Holds the fields shared by insert and update; a missing System or Service sends a null
		/// id.
		/// </summary>
		private DynamicParameters CreateDefaultParameters(Contract contract, System.Guid correlationId)
		{
			var p = new DynamicParameters();
			p.Add("@name", contract.Name);
			p.Add("@description", contract.Description);
			p.Add("@webSite", contract.WebSite);
			p.Add("@systemId", contract.System?.SystemId); 
			p.Add("@serviceId", contract.Service?.ServiceId);
			p.Add("@domainUser", this.currentUser);
			p.Add("@correlationId", correlationId);
            return p;
		}

		/// <summary>
		/// Delete and Restore send the same three parameters and differ only in the procedure they
		/// call.
		/// </summary>
		public void Delete(Contract contract, System.Guid correlationId)
		{
			var p = new DynamicParameters();
			p.Add("@contractId", contract.ContractId);
			p.Add("@domainUser", currentUser);
			p.Add("@correlationId", correlationId);

			Execute(p, "cnfg_Contracts_Delete");
		}

		public void Restore(Contract contract, System.Guid correlationId)
		{
			var p = new DynamicParameters();
			p.Add("@contractId", contract.ContractId);
			p.Add("@domainUser", currentUser);
			p.Add("@correlationId", correlationId);

			Execute(p, "cnfg_Contracts_Restore");
		}

		/// <summary>
		/// Uses the same optional filters as the paged SelectAll, without paging or ordering, so a
		/// count can go with a set of pages.
		/// </summary>
		public int CountAll(bool includeDeleted, string filter = "", int? systemId = null, int? serviceId = null, int? transportContractId = null)
		{
			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);

			if (!string.IsNullOrEmpty(filter))
				p.Add("@filter", filter);

			if (systemId != null)
				p.Add("@systemId", systemId.Value);

			if (serviceId != null)
				p.Add("@serviceId", serviceId.Value);

			if (transportContractId != null)
				p.Add("@transportContractId", transportContractId.Value);

			return Count(p, "cnfg_Contracts_CountAll");
		}

		/// <summary>
		/// Example: old links {1,2,3} and new {2,4} by IntegrationId give deletes for 1 and 3; a
		/// null new list deletes every old link, and so does an empty one.
		/// </summary>
		private void DeleteIntegrationsInContract(Contract contract, List<Integration> oldIntegrations, System.Guid correlationId)
		{
			// find any old integrations that are not new integrations and delete those
			List<Integration> integrationsToDelete;
			if (contract.Integrations != null)
				integrationsToDelete = oldIntegrations.Except(contract.Integrations, new Integration_Id_Comparer()).ToList();
			else //The list of integrations is null, delete any existing Integration in contract
				integrationsToDelete = oldIntegrations;

			foreach (var i in integrationsToDelete)
			{
                var p = new DynamicParameters();
				// Every old integration must have an IntegrationId; .Value throws on null.
				p.Add("@contractId", contract.ContractId.Value);
				p.Add("@integrationId", i.IntegrationId.Value);
				p.Add("@domainUser", currentUser);
				p.Add("@correlationId", correlationId);

				Execute(p, "cnfg_ContractsInIntegrations_Delete");
			}
		}

		/// <summary>
		/// Example: old links {1,2,3} and new {2,4} insert only 4; a null or empty new list inserts
		/// nothing, so links are only removed through DeleteIntegrationsInContract.
		/// </summary>
		private void InsertIntegrationsInContract(Contract contract, List<Integration> oldIntegrations, System.Guid correlationId)
		{ 
			// insert any new integrations that are not the same as the old ones
			//The new list of integrations is null or there are no integrations in core list do nothing similar to insert
			if (contract.Integrations == null || contract.Integrations.Count == 0)
				return;

			// A null old list, as sent by Insert, makes every new integration count as new.
			if (oldIntegrations == null)
				oldIntegrations = new List<Integration>();

			foreach (var i in contract.Integrations)
			{
				if (!oldIntegrations.Contains(i, new Integration_Id_Comparer()))
				{
					var p = new DynamicParameters();
					p.Add("@contractId", contract.ContractId);
					p.Add("@integrationId", i.IntegrationId);
					p.Add("@domainUser", this.currentUser);
					p.Add("@correlationId", correlationId);

					Execute(p, "cnfg_ContractsInIntegrations_Insert");
				}
			}
		}

		/// <summary>
		/// Same grouping rule as Query, but with the row split at SystemId into only a contract and
		/// its system.
		/// </summary>
		private List<Contract> QueryLight(DynamicParameters p, string procedureName)
		{
			Contract current = null;
			var tree = new List<Contract>();

			using (var conn = this.GetSqlConnection())
			{
				conn.Query<Contract, Model.Config.System, Contract>(
					procedureName,
					(c, sy) =>
					{
						if (current == null || current.ContractId != c.ContractId)
						{
							c.System = sy;
							tree.Add(c);
							current = c;
						}

						return c;
					},
					p,
					null,
					true,
					"SystemId",
					null,
					CommandType.StoredProcedure);
			}

			return tree;
		}

		public List<Contract> SelectByIntegrationId(int integrationId, bool includeDeleted)
		{
			var p = new DynamicParameters();
			p.Add("@integrationId", integrationId);
			p.Add("@includeDeleted", includeDeleted);
			return Query(p, "cnfg_Contracts_SelectByIntegrationId");
		}

		/// <summary>
		/// Maps each row into nine objects, split at the listed id columns in order, and builds one
		/// contract per group of adjacent rows with the same ContractId.
		/// </summary>
		private List<Contract> Query(DynamicParameters p, string procedureName)
		{
			Contract current = null;
			var tree = new List<Contract>();

			using (var conn = this.GetSqlConnection())
			{
				// The joins repeat the contract once for every endpoint, message type and
				// integration combination, so every child list is checked by id before an item is
				// added.
				conn.Query<Contract, Model.Config.System, Service, TransportContract, EndPoint, EndPointType, LogAgent, MessageType, Integration, Contract>(
					procedureName,
					(c, sy, ser, tc, endpoint, endpointType, logAgentT, messageType, integration) =>
						{
							if (current == null || current.ContractId != c.ContractId)
							{
								c.System = sy;
								c.Service = ser;
								c.Integrations = new List<Integration>();

								// The first row of each contract must carry a transport contract,
								// because its lists are created here and a null one would throw.
								tc.EndPoints = new List<EndPoint>();
								tc.MessageTypes = new List<MessageType>();
								c.TransportContract = tc;

								tree.Add(c);
								current = c;
							}

							// The endpoint type and log agent come from the same row as the
							// endpoint, so only the first row seen for each endpoint sets them.
							if (endpoint != null && current.TransportContract.EndPoints.Any(ep => ep.EndPointId == endpoint.EndPointId) == false)
							{ 
								endpoint.EndPointType = endpointType;
								endpoint.LogAgent = logAgentT;
								current.TransportContract.EndPoints.Add(endpoint);
							}

							if (messageType != null && current.TransportContract.MessageTypes.Any(m => m.MessageTypeId == messageType.MessageTypeId) == false)
							{
								current.TransportContract.MessageTypes.Add(messageType);
							}

							// Example: rows with integration ids 4,4,6 for one contract leave
							// Integrations holding 4 and 6.
							if (integration != null && current.Integrations.Any(inte => inte.IntegrationId == integration.IntegrationId) == false)
							{
								current.Integrations.Add(integration);
							}
							
							return c;
						},
					p,
					null,
					true,
					"SystemId,ServiceId,TransportContractId,EndPointId,EndPointTypeId,LogAgentId,MessageTypeId,IntegrationId",
					null,
					CommandType.StoredProcedure);
			}

			return tree;
		}
	}
}
