/*
 * WCF service contract whose only own operation, bound to HTTP GET by WebGet, returns a collection
 * for given resource, category and application names and a page number.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

using CYNOVIK.Libraries.Model.Api.v2;

using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.WMQ.Contracts
{
    [ServiceContract]
    public interface IWMQContract : IMonitorAgentService, IBaseContract
    {
        [OperationContract]
        [WebGet]
        ApiCollection ListMessages(string resourceName, string categoryName, string applicationName, int page);
    }
}
