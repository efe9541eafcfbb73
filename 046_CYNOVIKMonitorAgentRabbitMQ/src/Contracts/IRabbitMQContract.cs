/*
 * A WCF contract served over HTTP, adding two operations to the inherited contracts; both take
 * resource, category and application names and return an ApiCollection.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.RabbitMQ.Models;
using CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Contracts
{
    [ServiceContract]
    public interface IRabbitMQContract : IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// With no UriTemplate, WebGet binds each argument from the query-string parameter of the
        /// same name.
        /// </summary>
        [OperationContract]
        [WebGet]
        ApiCollection Edit(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The wrapped request body must hold one member per parameter, named as in this signature.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveRabbitMQ(string resourceName, string categoryName, string applicationName, string description, EvaluationType evaluationType, string warningTimeSpan, string errorTimeSpan, int warningQuota, int errorQuota, int warningLimit, int errorLimit);
    }
}
