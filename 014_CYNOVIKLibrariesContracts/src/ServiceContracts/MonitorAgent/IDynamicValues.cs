using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent
{
    /// <summary>
    /// Values the client shows beside resources: the actions that give them for one resource, and
    /// the values themselves for the resources the posted JSON lists.
    /// </summary>
    [ServiceContract]
    public interface IDynamicValues
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DynamicValues(string resourceName, string categoryName, string applicationName);

        /// <summary>The body is the JSON of the dynamic value action.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ApiCollection LoadDynamicValues(string dynamicValueActionJson);
    }
}
