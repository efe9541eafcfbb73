using System.ServiceModel;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent;

namespace CYNOVIK.MonitorAgent.WebServices.Contracts
{
    /// <summary>
    /// The agent's endpoint: the monitor agent's operations and the web services' response-time
    /// metrics.
    /// </summary>
    [ServiceContract]
    public interface IWebServicesContract : IMonitorAgentService, IMetrics
    {
    }
}
