/*
 * Integer lower and upper bounds with a text for logging.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class MinMax
	{
		public int Min { get; set; }
		public int Max { get; set; }
		public string LogText { get; set; }
	}
}
