/*
 * Counting result for one log: the number of matching events and, when requested, the first
 * description; these default to 0 and null.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data
{
    public class EventLogData
    {
        public string LogName { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public string FirtsLogText { get; set; }
    }
}
