/*
 * Declares a WCF web service contract for controlling Mule resources and reading their details,
 * extending IMonitorAgentService and IBaseContract. Every operation takes the same three strings:
 * resource, category and application name. Every operation returns an ApiCollection.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.Mule.Contracts
{
    /// <summary>
    /// Each of the seven POST operations below marks a method as web-invocable with a wrapped
    /// request body.
    /// </summary>
    [ServiceContract]
    public interface IMuleContract : IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// With WrappedRequest, a POST body must carry the three arguments as named members of one
        /// wrapping object, not as a bare value.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StartMuleApplication(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST",
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StopMuleApplication(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST",
           BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection ConnectMuleEndPoint(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST",
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection DisconnectMuleEndPoint(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST",
           BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StartMuleConnector(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST",
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StopMuleConnector(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST",
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection RestartMuleServer(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The only read operation; a WebGet without a UriTemplate binds the three arguments from
        /// query-string parameters of the same names.
        /// </summary>
        [OperationContract]
        [WebGet]
        ApiCollection Details(string resourceName, string categoryName, string applicationName);
    }
}
