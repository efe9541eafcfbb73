/*
 * Declares a WCF web contract for enabling, disabling and running a scheduled task. Each operation
 * is a POST with a wrapped request, so the three identifying strings arrive as named members of
 * one body object, and each returns an ApiCollection.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.WindowsServer.Contracts {
    [ServiceContract]
    public interface IActionsWindowsScheduledTasks {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection WindowsScheduledTask_Enable(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection WindowsScheduledTask_Disable(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection WindowsScheduledTask_Run(string resourceName, string categoryName, string applicationName);
    }
}
