/*
 * Looks up transport contracts through the TransportContracts data context by id, name, contract
 * id, service id, or a pair of message type and endpoint. Each method makes a single call to the
 * data context and adds no logic of its own.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    public class TransportContractManager
    {
        private readonly TransportContracts transportContractsContext;

        public TransportContractManager(string connectionString, string domainUser)
        {
            this.transportContractsContext = new TransportContracts(connectionString, domainUser);
        }
        
        public TransportContract GetById(int id)
        {
            return transportContractsContext.SelectById(id);
        }

        public TransportContract GetByName(string name)
        {
            return transportContractsContext.SelectByName(name);
        }

        public TransportContract GetByContractId(int contractId)
        {
            return transportContractsContext.SelectByContractId(contractId);
        }

        /// <summary>
        /// This lookup and GetByMessageTypeIdAndEndPointId return lists, while the id, name and
        /// contract-id lookups each return a single contract.
        /// </summary>
        public List<TransportContract> GetByServiceId(int serviceId)
        {
            return transportContractsContext.SelectByServiceId(serviceId);
        }

        public List<TransportContract> GetByMessageTypeIdAndEndPointId(int messageTypeId, int endPointId)
        {
            return transportContractsContext.SelectByMessageTypeIdAndEndPointId(messageTypeId, endPointId);
        }
    }
}
