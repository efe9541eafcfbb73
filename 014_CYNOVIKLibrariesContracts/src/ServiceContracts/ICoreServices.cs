using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Contracts.ServiceContracts
{
    /// <summary>
    /// Operations the Logging and Monitoring Services offer beside the base operations.
    /// </summary>
    [ServiceContract]
    public interface ICoreServices
    {
        /// <summary>
        /// The body is true to enter maintenance mode and false to leave it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ApiCollection MaintenanceMode(bool isMaintenance);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsDownload();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsSearch(int page, int numberOfItems, int level, string fromDate, string toDate, string filter);
    }
}
