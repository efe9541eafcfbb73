using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Contracts.ServiceContracts
{
    /// <summary>
    /// What the Monitoring Service and the web client call on every monitor agent: GET source,
    /// GET exportconfiguration, POST ImportConfiguration and the diagnostics, beside the base
    /// operations. Source and ExportConfiguration are templated in the lower case the Monitoring
    /// Service asks for, since Mono matches templates case-sensitively.
    /// </summary>
    [ServiceContract]
    public interface IMonitorAgentService : IBaseContract
    {
        [OperationContract]
        [WebGet(UriTemplate = "source", ResponseFormat = WebMessageFormat.Json)]
        Source Source();

        [OperationContract]
        [WebGet(UriTemplate = "exportconfiguration", ResponseFormat = WebMessageFormat.Json)]
        ApiCollection ExportConfiguration();

        /// <summary>
        /// The body is the exported configuration text.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ApiCollection ImportConfiguration(string settings);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsDownload();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsSearch(int page, int numberOfItems, int level, string fromDate, string toDate, string filter);
    }
}
