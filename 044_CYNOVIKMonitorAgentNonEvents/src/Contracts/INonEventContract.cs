/*
 * A WCF service contract for non-event monitoring that covers ACK/NAK checks and full, partial and
 * monthly interval settings. Every operation here is addressed by resource, category and
 * application name and returns an ApiCollection. GET operations show status or load data for
 * editing, and POST operations save the edited settings. The full and monthly saves take each
 * setting as its own parameter, while the partial save takes everything in one string.
 * Implementers must also serve the inherited IMonitorAgentService and IBaseContract operations.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.NonEvents.Contracts
{
    [ServiceContract]
    public interface INonEventContract : IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// With no UriTemplate, WebGet binds each parameter from the query string by its parameter
        /// name.
        /// </summary>
        [OperationContract]
        [WebGet]
        ApiCollection ShowMissingAckNaks(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection ShowDelayedAckNaks(string resourceName, string categoryName, string applicationName);
        
        [OperationContract]
        [WebGet]        
        ApiCollection ShowFullIntervalStatus(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection EditFullInterval(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// WrappedRequest means the body must be one object whose members are named after the
        /// parameters, e.g. warningMin, not a bare value. Unlike SavePartialInterval, no message
        /// format is set here.
        /// </summary>
        [WebInvoke(
             Method = "POST"
             , BodyStyle = WebMessageBodyStyle.WrappedRequest 
             )]
        [OperationContract]
        ApiCollection SaveFullInterval(string resourceName
            , string categoryName
            , string applicationName
            , string description
            , string timeSpan
             , int warningMin
             , int warningMax
             , string warningLogText
             , int errorMin
             , int errorMax
             , string errorLogText);



        [OperationContract]
        [WebGet]
        ApiCollection ShowPartialIntervalStatus(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]        
        ApiCollection EditPartialInterval(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// Apart from the three names, all input arrives in the single data string, so its layout
        /// is fixed by the code that parses it, not by this contract.
        /// </summary>
        [WebInvoke(
             Method = "POST"
             , BodyStyle = WebMessageBodyStyle.WrappedRequest
              , RequestFormat = WebMessageFormat.Json
            , ResponseFormat = WebMessageFormat.Json
             )]
        [OperationContract]
        ApiCollection SavePartialInterval(string resourceName
            , string categoryName
            , string applicationName
            , string data);



        [OperationContract]
        [WebGet]
        ApiCollection ShowMonthlyIntervalStatus(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection EditMonthlyInterval(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// startDay and endDay arrive as plain integers, and this contract enforces no range on
        /// them.
        /// </summary>
        [WebInvoke(
             Method = "POST"
             , BodyStyle = WebMessageBodyStyle.WrappedRequest
            )]
        [OperationContract]
        ApiCollection SaveMonthlyInterval(string resourceName
            , string categoryName
            , string applicationName
            , int startDay
            , int endDay
             , int warningMin
             , int warningMax
             , string warningLogText
             , int errorMin
             , int errorMax
             , string errorLogText);

    }
}
