/*
 * Holds fixed display names for individual checks, grouped by prefix into health-check items and
 * tracking targets.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
	public static class BizTalkResourceName
	{
		//healthcheck
		public const string HEALTHCHECK_ORPHANED_DTA_SERVICE_INSTANCES = "Orphaned DTA Service Instances";
		/// <summary>
		/// Reference-count checks split into messages with no count and messages with a negative
		/// count.
		/// </summary>
		public const string HEALTHCHECK_MESSAGES_WITHOUT_REF_COUNT = "Messages without ref count";
		public const string HEALTHCHECK_MESSAGES_WITH_NEGATIVE_REF_COUNT = "Messages with negative ref count";
		public const string HEALTHCHECK_THROTTLING = "Throttling";
		public const string HEALTHCHECK_SUSPENDED_INSTANCES = "Suspended Instances";

		/// <summary>
		/// Tracking names give two-way ports their own entries, request/response for receive and
		/// solicit/response for send.
		/// </summary>
		public const string TRACKING_RECEIVEPORTS = "Receive Ports";
		public const string TRACKING_RECEIVEPORTSREQRESP = "Receive Ports Request/Response";
		public const string TRACKING_SENDPORTS = "Send Ports";
		public const string TRACKING_SENDPORTSREQRESP = "Send Ports Solicit/Response";
		public const string TRACKING_ORCHESTRATIONS = "Orchestrations";
	}
}
