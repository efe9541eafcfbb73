using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.WindowsServices.Contracts
{
    #region Agent WCF methods

    /// <summary>
    /// Here is the very basics for your contract.
    /// Http Get Methods for implementing this agent
    /// </summary>
    [ServiceContract]
    public interface IWindowsServiceContract : IMonitorAgentService, IBaseContract
    {
        #region Return CYNOVIK.Monitor.Api.Api.v2 object methods

        /// <summary>
        /// Start a Windows Service on the Target Computer
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StartWindowsService(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// Stop a Windows Service on the Target Computer
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StopWindowsService(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// Pauses a Windows Service on the Target Computer
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection PauseWindowsService(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// Return details about the selected destination that is monitored
        /// </summary>
        [OperationContract]
        [WebGet]
        ApiCollection Details(string resourceName, string categoryName, string applicationName);

        #endregion
    }

    #endregion

}
