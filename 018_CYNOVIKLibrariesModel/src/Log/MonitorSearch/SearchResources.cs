/*
 * A monitored resource selected for a search, tied to its monitor agent and an optional category
 * and application.
 */
namespace CYNOVIK.Libraries.Model.Log.MonitorSearch
{
    public class SearchResources
    {
        public int ResourceId { get; set; }

        public int MonitorAgentId { get; set; }

        public int? CategoryId { get; set; }

        public int? ApplicationId { get; set; }
    }
}
