/*
 * Declares a WCF web contract for event log actions: clearing is a POST with a wrapped body, and
 * listing is a GET whose arguments, including the page number, come from the query string.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.WindowsServer.Contracts {
    [ServiceContract]
    public interface IActionsEventLog {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection EventLog_Clear(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection EventLog_List(string resourceName, string categoryName, string applicationName, int page);
    }
}
