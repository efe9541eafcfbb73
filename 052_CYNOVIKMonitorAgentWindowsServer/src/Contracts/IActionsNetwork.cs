/*
 * Declares a WCF web contract with one GET operation returning network details for a resource,
 * category and application.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using System.ServiceModel;
using System.ServiceModel.Web;


namespace CYNOVIK.MonitorAgent.WindowsServer.Contracts {
    [ServiceContract]
    public interface IActionsNetwork {
        [OperationContract]
        [WebGet]
        ApiCollection Network_Details(string resourceName, string categoryName, string applicationName);
    }
}
