using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using CYNOVIK.Libraries.Core.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The contract manager
    /// </summary>
    public class ContractManager : QueriesBaseManager<Contract>
    {
        #region Contexts

        /// <summary>
        /// This points at the same object as the base class's dynamicContext. The constructor casts
        /// it back so the Contracts-specific selects can be reached without casting on every call.
        /// </summary>
        private readonly Contracts contractContext;

        #endregion

        #region Core methods

        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="databaseConnectionString">The connection string to the database</param>
        /// <param name="currentUser">The user executing the request</param>
        public ContractManager(string databaseConnectionString, string currentUser) : base(databaseConnectionString, currentUser, new Contracts(databaseConnectionString, currentUser))
        {
            // This cast always succeeds because the constructor passes a Contracts instance to the
            // base.
            this.contractContext = (Contracts)this.dynamicContext;
        }

        #endregion

        #region Get

        /// <summary>
        /// The generic query path: select, where clauses and ordered paging are all passed through
        /// to the data context unchanged.
        /// </summary>
        public List<Contract> Get(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            return this.contractContext.Select(select, queryWhere, limitResult);
        }

        /// <summary>
        /// Gets all the active contracts with no paging.
        /// </summary>
        /// <returns>List of contracts</returns>
        public List<Contract> GetAllActive()
        {
            return this.contractContext.SelectAll(false);
        }

        /// <summary>
        /// Gets all the active conctracts.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="orderBy">The columns and ordering to sort by</param>
        /// <param name="systemId">A contract filter based on system</param>
        /// <param name="serviceId">A contract filter based on service</param>
        /// <returns>List of contracts</returns>
        public List<Contract> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "", int? systemId = null, int? serviceId = null)
        {
            // The trailing null is an extra filter this manager never sets, so callers cannot
            // narrow by it through these overloads.
            return this.contractContext.SelectAll(false, numberOfItems, page, filter, orderBy, systemId, serviceId, null);
        }

        /// <summary>
        /// Gets all the contracts.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="orderBy">The columns and ordering to sort by</param>
        /// <param name="systemId">A contract filter based on system</param>
        /// <param name="serviceId">A contract filter based on service</param>
        /// <returns>List of contracts</returns>
        public List<Contract> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "", int? systemId = null, int? serviceId = null)
        {
            return this.contractContext.SelectAll(true, numberOfItems, page, filter, orderBy, systemId, serviceId, null);
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="systemId">A contract filter based on system</param>
        /// <param name="serviceId">A contract filter based on service</param>
        /// <returns>The count of contracts</returns>
        public int CountAllActive(string filter = "", int? systemId = null, int? serviceId = null)
        {
            return this.contractContext.CountAll(false, filter, systemId, serviceId, null);
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="systemId">A contract filter based on system</param>
        /// <param name="serviceId">A contract filter based on service</param>
        /// <returns>The count of contracts</returns>
        public int CountAll(string filter = "", int? systemId = null, int? serviceId = null)
        {
            // With systemId and serviceId both null, neither filter is applied and every contract
            // matching the name filter is counted.
            return this.contractContext.CountAll(true, filter, systemId, serviceId, null);
        }

        /// <summary>
        /// Gets all the contract infos with no paging based on a specific service.
        /// </summary>
        /// <param name="serviceId">The service id</param>
        /// <returns>List of contracts</returns>
        public List<Contract> GetLightByService(int serviceId)
        {
            return this.contractContext.SelectLightByServiceId(serviceId);
        }

        /// <summary>
        /// Gets all the active contract infos with no paging based on a specific system.
        /// </summary>
        /// <param name="systemId">The system id</param>
        /// <returns>List of contracts</returns>
        public List<Contract> GetLightBySystem(int systemId)
        {
            return this.contractContext.SelectLightBySystemId(systemId);
        }

        /// <summary>
        /// Gets all the contract infos with no paging based on a specific integration.
        /// </summary>
        /// <param name="integrationId">The integration id</param>
        /// <returns>List of contracts</returns>
        public List<Contract> GetLightByIntegration(int integrationId)
        {
            return this.contractContext.SelectLightByIntegrationId(integrationId);
        }

        #endregion

        #region Save

        public Contract Save(Contract contract, Guid correlationId)
        {
            if (contract.ContractId.HasValue)
            {
                // The custom values file is compressed before both the update and the insert, and
                // the returned contract is not decompressed, unlike CustomMetaDataManager.Save.
                return this.contractContext.Update(contract.CompressNewCustomValuesFileBase64(), correlationId);
            }
            else
            {
                return this.contractContext.Insert(contract.CompressNewCustomValuesFileBase64(), correlationId);
            }
        }
        #endregion

        #region Get
        /// <summary>
        /// Gets a contract with a specific id.
        /// </summary>
        /// <param name="contractId">The id of the requested object</param>
        /// <returns>A contract</returns>
        [Obsolete("Use GetById")]
        public Contract GetByKey(int contractId)
        {
            return GetById(contractId);
        }

        /// <summary>
        /// Gets a contract with a specific id.
        /// </summary>
        /// <param name="contractId">The id of the requested object</param>
        /// <returns>A contract</returns>
        public Contract GetById(int contractId)
        {
            return this.contractContext.SelectById(contractId);
        }

        /// <summary>
        /// Gets a contract with a specific name.
        /// </summary>
        /// <param name="name">The name of the contract</param>
        /// <returns>The contract</returns>
        public Contract GetByName(string name)
        {
            return this.contractContext.SelectByName(name);
        }
        #endregion

        #region Delete
        /// <summary>
        /// Delete the contract.
        /// </summary>
        /// <param name="contract">The contract to delete</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        public void Delete(Contract contract, Guid correlationId)
        {
            // Restore is a separate call to the data context here, not the flag-and-save approach
            // the category manager uses.
            this.contractContext.Delete(contract, correlationId);
        }

        /// <summary>
        /// Restores the contract.
        /// </summary>
        /// <param name="contract">The contract to restore</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        public void Restore(Contract contract, Guid correlationId)
        {
            this.contractContext.Restore(contract, correlationId);
        }
        #endregion

        #region Validation

        /// <summary>
        /// Verifies if a contract name is already being used by someone.
        /// </summary>
        /// <param name="contractName">The contract name to validate</param>
        /// <returns>True if the contract name is available, otherwise false</returns>
        public bool IsNameAvailable(string contractName)
        {
            // Same rule as the category check: true only when no contract with this name comes
            // back.
            if (this.contractContext.SelectByName(contractName) == null)
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
