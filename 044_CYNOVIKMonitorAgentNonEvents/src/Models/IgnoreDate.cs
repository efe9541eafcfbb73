/*
 * Wraps one date that is kept as an unparsed string.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class IgnoreDate
	{
		public string Date { get; set; }
	}
}
