/*
 * Defines the agent's web surface. Reads are HTTP GETs that take their arguments from the query
 * string, and every other operation is a POST whose arguments are named members of a wrapped
 * request body. Each operation returns an ApiCollection. The interface also inherits the metrics
 * and dynamic-value contracts, so one service type implements all of them behind a single
 * endpoint. Operations that carry a data string declare JSON for both request and response; the
 * rest leave the message format to the endpoint's configuration.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.BizTalk.Contracts
{
	/// <summary>
	/// Web endpoint for managing ports and instances, beside the operations every monitor agent
	/// serves (one endpoint serves both); every operation takes resourceName,
	/// categoryName and applicationName to pick its target.
	/// </summary>
	[ServiceContract]
	public interface EvsaVelTalkContract : IMetrics, IDynamicValues, CYNOVIK.Libraries.Contracts.ServiceContracts.IMonitorAgentService_Metrics_DynamicValuess
	{
		/// <summary>
		/// page is an int query-string parameter, so a value that cannot convert to an integer is
		/// rejected before the method runs. Paging itself is left to the implementation.
		/// </summary>
		[OperationContract]
		[WebGet]
		ApiCollection SuspendedInstances(string resourceName, string categoryName, string applicationName, int page);

		[OperationContract]
		[WebGet]
		ApiCollection SuspendedInstancesHistory(string resourceName, string categoryName, string applicationName, int page);

		/// <summary>
		/// With a wrapped request, the client sends one object whose members are named
		/// resourceName, categoryName and applicationName, not bare values; the same body shape
		/// applies to every POST here that has only these three arguments.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection Stop(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection Unenlist(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection Enlist(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection Start(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebGet]
		ApiCollection Details(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection Enable(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection Disable(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebGet]
		ApiCollection List(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection EnableFull(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection DisableFull(string resourceName, string categoryName, string applicationName);
		
		/// <summary>
		/// Takes the instance selection as a single data string beside the other arguments, all
		/// members of the wrapped request body.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		ApiCollection TerminateInstances(string resourceName, string categoryName, string applicationName, string data);

		/// <summary>
		/// Unlike TerminateInstances, this takes no data string. With no explicit formats, its body
		/// follows the endpoint's default format rather than forced JSON.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection TerminateAllInstances(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		ApiCollection ResumeInstances(string resourceName, string categoryName, string applicationName, string data);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection ResumeAllInstances(string resourceName, string categoryName, string applicationName);

		/// <summary>
		/// identifier travels as an extra query-string parameter next to the three target
		/// selectors.
		/// </summary>
		[OperationContract]
		[WebGet]
		ApiCollection Download(string resourceName, string categoryName, string applicationName, string identifier);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection RemoveOrphanedInstances(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		ApiCollection RepairRefCountsForAllMessages(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebGet]
		ApiCollection Tracking(string resourceName, string categoryName, string applicationName);

		/// <summary>
		/// data is declared as a string, so in the JSON body it must be a JSON string value; a
		/// nested object would not deserialize into it.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		ApiCollection SaveTracking(string resourceName, string categoryName, string applicationName, string data);
		
		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		ApiCollection SaveSuspendedInstances(string resourceName, string categoryName, string applicationName, string data);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		ApiCollection SaveActiveInstances(string resourceName, string categoryName, string applicationName, string data);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		ApiCollection SaveBizTalkTracking(string resourceName, string categoryName, string applicationName, string data);

		[OperationContract]
		[WebGet]
		ApiCollection Edit(string resourceName, string categoryName, string applicationName);

		[OperationContract]
		[WebGet]
		ApiCollection BizTalkGroupInformation(string resourceName, string categoryName, string applicationName);
	}
}
