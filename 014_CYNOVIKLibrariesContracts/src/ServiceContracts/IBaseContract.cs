using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Contracts.ServiceContracts
{
    /// <summary>
    /// Operations every service and agent web API offers. With no UriTemplate each operation is
    /// reached by its own name, e.g. GET IsAlive or GET Actions?filter=x; POST bodies are JSON.
    /// </summary>
    [ServiceContract]
    public interface IBaseContract
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool IsAlive();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Information();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Actions(string filter);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Configuration();

        /// <summary>
        /// The body is the configuration text itself.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ApiCollection SaveConfiguration(string configuration);
    }
}
