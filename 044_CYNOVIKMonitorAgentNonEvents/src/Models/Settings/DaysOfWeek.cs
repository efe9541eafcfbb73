/*
 * One flag per weekday, Monday through Sunday, each false by default.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class DaysOfWeek
	{
		public bool Monday { get; set; }
		public bool Tuesday { get; set; }
		public bool Wednesday { get; set; }
		public bool Thursday { get; set; }
		public bool Friday { get; set; }
		public bool Saturday { get; set; }
		public bool Sunday { get; set; }
	}
}
