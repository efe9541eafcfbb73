/*
 * Partial interval kinds; their values 0 to 2 match the keys in
 * NonEventsStaticValues.PartialIntervalType.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public enum PartialIntervalType
	{
		Default,
        Floating,
		FloatingMultipleDays
	}
}
