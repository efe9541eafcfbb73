/*
 * Extends the base service settings with the BizTalk agent's options: a suspended-instance limit,
 * description detail, IPv4 host lookup, and application and resource filter lists.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using VALRITO.Libraries.Service.Models;

namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    public class ExtendedServiceSettings : ServiceSettings
    {
        /// <summary>
        /// The filter lists start empty rather than null, so they can be enumerated before any
        /// filters are loaded.
        /// </summary>
        public ExtendedServiceSettings()
        {
            ApplicationFilters = new List<BizTalkFilter>();
            ResourceFilters = new List<BizTalkFilter>();
        }
        public int MaxSuspendedInstancesToReturn { get; set; }
        public bool UseDetailedDescription { get; set; }
        public List<BizTalkFilter> ApplicationFilters { get; set; }
        public List<BizTalkFilter> ResourceFilters { get; set; }
        public bool HostLookupIPv4 { get; set; }

    }
}
