/*
 * Declares a WCF web contract for Windows service actions. Start, stop, restart and startup-type
 * updates change state and are POSTs with wrapped bodies, so their arguments are members of one
 * body object. Reading the startup type and the details are GETs whose arguments come from the
 * query string.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.WindowsServer.Contracts {
    [ServiceContract]
    public interface IActionsWindowsServices {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection WindowsService_Start(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection WindowsService_Stop(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection WindowsService_Restart(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection WindowsService_StartupType(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The helper in this document reads startup type codes -1 and 0 as Automatic, 1 as
        /// Disabled and 2 as Manual, and throws on any other value.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection WindowsService_UpdateStartupType(string resourceName, string categoryName, string applicationName, int startupType);

        [OperationContract]
        [WebGet]
        ApiCollection WindowsService_Details(string resourceName, string categoryName, string applicationName);
    }
}
