/*
 * Holds a flat view of the agent settings, including environment, connection string and filter
 * lists, with both filter lists started empty. Unlike ExtendedServiceSettings, it has no
 * HostLookupIPv4 field.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    using System.Collections.Generic;

    public class SettingsModel
    {
        public SettingsModel()
        {
            ApplicationFilters = new List<BizTalkFilter>();
            ResourceFilters = new List<BizTalkFilter>();
        }
        public string Environment { get; set; }
        public string ConnectionString { get; set; }
        public int MaxSuspendedInstancesToReturn { get; set; }
        public bool Debug { get; set; }
        public bool UseDetailedDescription { get; set; }
        public List<BizTalkFilter> ApplicationFilters { get; set; }
        public List<BizTalkFilter> ResourceFilters { get; set; }
    }
}
