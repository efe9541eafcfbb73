/*
 * Holds the culture name "sv-SE" as a shared read-only value.
 */
namespace CYNOVIK.MonitorAgent.LogFileEvents.Models
{
    public static class StaticCultureInfo
    {
        public static readonly string svSE = "sv-SE";
    }
}
