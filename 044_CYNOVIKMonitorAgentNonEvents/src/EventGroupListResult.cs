/*
 * Bundles one search result: title, description, the searched time range, an event count and the
 * event groups, plus display and link settings.
 */
namespace CYNOVIK.MonitorAgent.NonEvents
{
	using System.Collections.Generic;

	public class EventGroupListResult
	{
		public string Title { get; set; }

		public string Description { get; set; }

		public SearchTimeSpan SearchTimeSpan { get; set; }

		/// <summary>
		/// Set on its own, so nothing here keeps it equal to the events held in Groups.
		/// </summary>
		public int NumberOfEvents { get; set; }

		public string SearchFieldName { get; set; }

		public List<GroupDetails> Groups { get; set; }

		public bool ShowEndPoint { get; set; }

		public int ColSpan { get; set; }

		public List<object> Settings { get; set; }

		public string LogViewIdHrefQuery { get; set; }

		public string LogViewIdHref { get; set; }
	}
}
