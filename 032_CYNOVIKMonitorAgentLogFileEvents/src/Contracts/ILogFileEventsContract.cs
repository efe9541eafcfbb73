using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Contracts
{
    /// <summary>
    /// The Log File Events agent's web API: the shared agent operations and the actions that
    /// ServiceApi.GetActions offers (ShowDetails, ClearErrors, ShowLogFiles) with the downloads
    /// the log file list links to.
    /// </summary>
    [ServiceContract]
    public interface ILogFileEventsContract : IMonitorAgentService, IBaseContract
    {
        [OperationContract, WebGet]
        ApiCollection ShowDetails(string resourceName, string categoryName, string applicationName, int page);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection ClearErrors(string resourceName, string categoryName, string applicationName);

        [OperationContract, WebGet]
        ApiCollection ShowLogFiles(string resourceName, string categoryName, string applicationName, int page);

        [OperationContract, WebGet]
        ApiCollection DownloadLogFile(string resourceName, string categoryName, string applicationName, string identifier);

        [OperationContract, WebGet]
        ApiCollection DownloadAllLogFiles(string resourceName, string categoryName, string applicationName, string identifier);
    }
}
