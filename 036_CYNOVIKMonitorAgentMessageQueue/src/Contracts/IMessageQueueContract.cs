#region Using Directives

using System.ServiceModel;
using System.ServiceModel.Web;

using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.Libraries.Model.Api.v2;

#endregion

namespace CYNOVIK.MonitorAgent.MessageQueue.Contracts
{
    /// <summary>
    /// The MessageQueue contract.
    /// </summary>
    [ServiceContract]
    public interface IMessageQueueContract : IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// The edit.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <returns>The message queue.</returns>
        [OperationContract]
        [WebGet]
        ApiCollection Edit(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The save.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <param name="description">The description.</param>
        /// <param name="evaluationType">The evaluation type.</param>
        /// <param name="warningTimeSpan">The warning time span.</param>
        /// <param name="errorTimeSpan">The error time span.</param>
        /// <param name="warningLimit">The warning limit.</param>
        /// <param name="errorLimit">The error limit.</param>
        /// <param name="warningQuota">The warning quota.</param>
        /// <param name="errorQuota">The error quota.</param>
        /// <returns>The message queue.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveSpecificQueue(
            string resourceName, 
            string categoryName, 
            string applicationName, 
            string description, 
            EvaluationType evaluationType, 
            string warningTimeSpan, 
            string errorTimeSpan, 
            int warningLimit, 
            int errorLimit, 
            int warningQuota, 
            int errorQuota);

        /// <summary>
        /// The save service bus queue.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <param name="description">The description.</param>
        /// <param name="evaluationType">The evaluation type.</param>
        /// <param name="warningTimeSpan">The warning time span.</param>
        /// <param name="errorTimeSpan">The error time span.</param>
        /// <param name="warningLimit">The warning limit.</param>
        /// <param name="errorLimit">The error limit.</param>
        /// <param name="warningQuota">The warning quota.</param>
        /// <param name="errorQuota">The error quota.</param>
        /// <param name="subscriptionId">The subscription id.</param>
        /// <returns>The message queue.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveServiceBusQueue(
            string resourceName, 
            string categoryName, 
            string applicationName, 
            string description, 
            EvaluationType evaluationType, 
            string warningTimeSpan, 
            string errorTimeSpan, 
            int warningLimit, 
            int errorLimit, 
            int warningQuota, 
            int errorQuota, 
            string subscriptionId);

        /// <summary>
        /// The list messages.
        /// </summary>
        /// <param name="resourceName">
        /// The resource name.
        /// </param>
        /// <param name="categoryName">
        /// The category name.
        /// </param>
        /// <param name="applicationName">
        /// The application name.
        /// </param>
        /// <param name="page">The page.</param>
        /// <returns>
        /// The messages.
        /// </returns>
        [OperationContract]
        [WebGet]
        ApiCollection ListMessages(string resourceName, string categoryName, string applicationName, int page);

        /// <summary>
        /// The download message.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <param name="identifier">The identifier.</param>
        /// <returns>The message.</returns>
        [OperationContract]
        [WebGet]
        ApiCollection DownloadMessage(string resourceName, string categoryName, string applicationName, string identifier);

        /// <summary>
        /// The action queue details.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <returns>The status.</returns>
        [OperationContract]
        [WebGet]
        ApiCollection ActionQueueDetails(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The details.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <returns>The status.</returns>
        [OperationContract]
        [WebGet]
        ApiCollection Details(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The purge.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <returns>The status.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection Purge(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The delete message.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <param name="identifier">The identifier.</param>
        /// <returns>The status.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection DeleteMessage(string resourceName, string categoryName, string applicationName, string identifier);

        /// <summary>
        /// The delete messages.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <param name="data">The data.</param>
        /// <returns>The status.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DeleteMessages(string resourceName, string categoryName, string applicationName, string data);

        /// <summary>
        /// The post message.
        /// </summary>
        /// <param name="resourceName">The resource name.</param>
        /// <param name="categoryName">The category name.</param>
        /// <param name="applicationName">The application name.</param>
        /// <param name="data">The data.</param>
        /// <returns>The status.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ApiCollection PostMessage(string resourceName, string categoryName, string applicationName, string data);        
    }
}
