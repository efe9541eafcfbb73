using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent
{
    /// <summary>
    /// The metrics an agent keeps: the list of what it measures (filtered like Actions) and the
    /// graph of one resource.
    /// </summary>
    [ServiceContract]
    public interface IMetrics
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Metrics(string filter);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Metrics_Graph(string resourceName, string categoryName, string applicationName);
    }
}
