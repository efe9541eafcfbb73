using System.ServiceModel;
using CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent;

namespace CYNOVIK.Libraries.Contracts.ServiceContracts
{
    /// <summary>A monitor agent's service with metrics and dynamic values.</summary>
    [ServiceContract]
    public interface IMonitorAgentService_Metrics_DynamicValuess : IMonitorAgentService, IMetrics, IDynamicValues
    {
    }
}
