/*
 * Holds resource, category and application names as three settable strings.
 */
namespace CYNOVIK.Service.MonitoringService.Models
{
    public class ActionBody
    {
        public string resourceName { get; set; }

        public string categoryName { get; set; }

        public string applicationName { get; set; }
    }
}
