/*
 * Holds one logged event's display data as settable text, with the message type and endpoint typed
 * as object so they take any value.
 */
namespace CYNOVIK.MonitorAgent.NonEvents
{
	public class EventDetails
	{
		public string EventIcon { get; set; }

		public string LogDateTime { get; set; }

		public object MessageType { get; set; }

		public object EndPoint { get; set; }

		public string SearchFieldValue { get; set; }

		public string IsMissing { get; set; }

		public string Note { get; set; }

		public string EventTimeDifference { get; set; }
	}
}
