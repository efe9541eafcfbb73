using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Contracts
{
    /// <summary>
    /// The Dynamics CRM agent's REST API: the shared monitor agent operations and the views and
    /// downloads its helpers serve. applicationName is the CRM instance's name; resourceName the
    /// name of the workflow or processing-step resource in the Source.
    /// </summary>
    [ServiceContract]
    public interface IDynamicsCRMContract : IMonitorAgentService, IBaseContract
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection WorkflowHistory(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection WorkflowHistoryDownload(string resourceName, string categoryName, string applicationName, string delimiter);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection ProcessingStepHistory(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection ProcessingStepHistoryDownload(string resourceName, string categoryName, string applicationName, string delimiter);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection InactiveUsers(string applicationName, int page);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection InactiveUsersDownload(string applicationName, string delimiter);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection UserLogins(string applicationName);
    }
}
