/*
 * Holds three settable strings, the resource, category and application names, with no logic.
 */
namespace CYNOVIK.MonitorAgent.LogicApps
{
    public class IncomingResource
    {
        public string resourceName { get; set; }
        public string categoryName { get; set; }
        public string applicationName { get; set; }
    }
}
