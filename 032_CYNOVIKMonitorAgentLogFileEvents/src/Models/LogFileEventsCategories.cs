/*
 * Exposes fixed category ids: 1 for log file events, 2 for log file content.
 */
namespace CYNOVIK.MonitorAgent.LogFileEvents.Models
{
    public class LogFileEventsCategories
    {
        public static int LogFileEvents { get { return 1; } }
        public static int LogFileContent { get { return 2; } }
    }    
}
