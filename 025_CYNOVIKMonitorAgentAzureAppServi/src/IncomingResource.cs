
/*
 * Carries a resource name, a category name and an application name as plain strings.
 */
namespace CYNOVIK.MonitorAgent.AzureAppServices
{
    public class IncomingResource
    {
        public string resourceName { get; set; }

        public string categoryName { get; set; }

        public string applicationName { get; set; }
    }
}
