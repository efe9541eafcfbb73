/*
 * A day-of-month range with warning and error bounds; StartDay may be greater than EndDay.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class MonthlyInterval
	{
		public int StartDay { get; set; }
		public int EndDay { get; set; }
		public MinMax Warning { get; set; }
		public MinMax Error { get; set; }
	}
}
