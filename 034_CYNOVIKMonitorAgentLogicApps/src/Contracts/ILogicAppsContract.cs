/*
 * Declares a WCF service contract that adds three Logic App operations to the shared monitor agent
 * and base contracts. Two are POST operations whose three string arguments arrive wrapped in the
 * request body, and one is a GET operation.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.LogicApps.Contracts
{
    [ServiceContract]
    public interface ILogicAppsContract : CYNOVIK.Libraries.Contracts.ServiceContracts.IMonitorAgentService, CYNOVIK.Libraries.Contracts.ServiceContracts.IBaseContract
    {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection EnableLogicApp(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection DisableLogicApp(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// WebGet without a UriTemplate binds the three arguments from query string variables of
        /// the same names.
        /// </summary>
        [OperationContract]
        [WebGet()]
        ApiCollection Details(string resourceName, string categoryName, string applicationName);
    }
}
