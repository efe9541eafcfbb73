/*
 * Carries a graph's display name and its time range as plain text.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public class GraphOptions
    {
        public string Name { get; set; }
        public string TimeRange { get; set; }
    }
}
