/*
 * Carries a graph's name and its time range, kept as text.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class GraphOptions
    {
        public string Name { get; set; }
        public string TimeRange { get; set; }
    }
}
