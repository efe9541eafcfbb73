using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent;
using CYNOVIK.MonitorAgent.BizTalk.Contracts;

namespace CYNOVIK.MonitorAgent.BizTalk
{
    public partial class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase, EvsaVelTalkContract, IMonitorAgentService_Metrics_DynamicValuess, IBaseContract, IMonitorAgentService, IMetrics, IDynamicValues
    {
    }
}
