using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Contracts
{
    /// <summary>
    /// Adds the web job operations to the shared monitor agent and base contracts; the verbs are
    /// those ServiceApi.GetActions offers (details, history and downloads are read, run, start and
    /// stop change the job).
    /// </summary>
    [ServiceContract]
    public interface IAzureAppServicesWebJobsContract : IMonitorAgentService, IBaseContract
    {
        [OperationContract]
        [WebGet]
        ApiCollection WebJobDetails(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection WebJobHistory(string resourceName, string categoryName, string applicationName, int page);

        [OperationContract]
        [WebGet]
        ApiCollection DownloadAllWebJobOutput(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection DownloadWebJobOutput(string resourceName, string categoryName, string applicationName, string identifier);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection RunWebJob(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StartWebJob(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StopWebJob(string resourceName, string categoryName, string applicationName);
    }
}
