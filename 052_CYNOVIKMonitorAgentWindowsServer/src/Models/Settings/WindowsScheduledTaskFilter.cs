/*
 * Declares its own public Filter string, separate from IFilter's private one.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class WindowsScheduledTaskFilter : IFilter
    {
        public string Filter { get; set; }
    }
}
