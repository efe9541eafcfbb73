/*
 * Identifies a resource by its name, category name and application name.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class SimpleResource
    {
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string ApplicationName { get; set; }
    }
}
