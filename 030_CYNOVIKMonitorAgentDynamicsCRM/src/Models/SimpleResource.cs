/*
 * Names a resource with its category and application as plain strings.
 */
namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    public class SimpleResource
    {
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string ApplicationName { get; set; }
    }
}
