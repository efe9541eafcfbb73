/*
 * Holds a service-name filter string and a display-name filter string.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class WindowsServiceFilter
    {
        public string ServiceNameFilter { get; set; }
        public string DisplayNameFilter { get; set; }
    }
}
