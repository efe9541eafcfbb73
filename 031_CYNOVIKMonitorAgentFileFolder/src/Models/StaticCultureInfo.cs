/*
 * Holds the Swedish culture name as a shared read-only string.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public static class StaticCultureInfo
    {
        public static readonly string svSE = "sv-SE";
    }
}
