/*
 * Declares a WCF service contract with three test operations, each exposed as an HTTP POST
 * endpoint that returns an ApiCollection; because the request body is wrapped, each parameter
 * travels as a named member of the body.
 */
namespace Gallerel.Service.MonitoringService.Contracts
{
    using CYNOVIK.Libraries.Model.Api.v2;
    using CYNOVIK.Libraries.Contracts.ServiceContracts;
    using CYNOVIK.Libraries.Model.Config;

    using System.ServiceModel;
    using System.ServiceModel.Web;
    
    /// <summary>
    /// Implementers also carry every operation of ICoreServices and IBaseContract; ExecuteTest sets
    /// no RequestFormat, while the two sync operations require JSON bodies.
    /// </summary>
    [ServiceContract]
    public interface IMonitoringService : ICoreServices, IBaseContract
    {
        // To test, execute an alarm plugin directly
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection ExecuteTest(Alarm alarm, MonitorStatusCode status = MonitorStatusCode.Error);

        // To test, synchronize Source
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            RequestFormat = WebMessageFormat.Json)]
        ApiCollection SyncSource(int sourceId, int timeout);

        // To test, synchronize Monitor Agent
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            RequestFormat = WebMessageFormat.Json)]
        ApiCollection SyncMonitorAgent(int monitorAgentId, int timeout);
    }
}
