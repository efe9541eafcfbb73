/*
 * Combines the agent's inherited metric, dynamic-value and action contracts (services, scheduled
 * tasks, event log, network) into one WCF web contract, and adds three operations: one reads the
 * settings for a resource, category and application, and two store the memory or CPU limits for
 * them.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent;
using CYNOVIK.MonitorAgent.WindowsServer.Contracts;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.WindowsServer.Contracts
{
    [ServiceContract]
    public interface IWindowsServerContract : IMonitorAgentService_Metrics_DynamicValuess, IBaseContract, IMonitorAgentService, IActionsWindowsServices, IActionsWindowsScheduledTasks, IActionsEventLog, IActionsNetwork, IMetrics, IDynamicValues
    {
        /// <summary>
        /// WebGet takes the three strings from the query string of an HTTP GET request.
        /// </summary>
        [OperationContract]
        [WebGet]
        ApiCollection Edit(
            string resourceName,
            string categoryName,
            string applicationName);

        /// <summary>
        /// WrappedRequest expects the POST body to wrap each parameter as a member named after that
        /// parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveMemory(
            string resourceName,
            string categoryName,
            string applicationName,
            int evaluationType,
            int warningLimit,
            int errorLimit);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveCpu(
            string resourceName,
            string categoryName,
            string applicationName,
            int warningLimitOverall,
            int errorLimitOverall,
            int durationOverall,
            int warningLimitCores,
            int errorLimitCores,
            int durationCores);
    }
}
