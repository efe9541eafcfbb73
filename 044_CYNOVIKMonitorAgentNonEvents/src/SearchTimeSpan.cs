/*
 * Holds a search range's start and end as plain strings.
 */
namespace CYNOVIK.MonitorAgent.NonEvents
{
	public class SearchTimeSpan
	{
		public string FromDate { get; set; }
		public string ToDate { get; set; }
	}
}
