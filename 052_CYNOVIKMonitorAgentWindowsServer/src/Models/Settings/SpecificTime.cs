/*
 * Attaches a Name to the warning and error time spans of Time.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class SpecificTime : Time
    {
        public string Name { get; set; }
    }
}
