using System.Collections.Generic;
using VALRITO.Libraries.Service.Models;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// The agent's service settings: the agent database and the CRM instances it watches.
    /// </summary>
    public class ExtendedServiceSettings : ServiceSettings
    {
        public string CultureInfo { get; set; }
        public string MonitorAgentConnectionString { get; set; }
        public List<DynamicsCRMObject> DynamicCRMOnlines { get; set; } = new List<DynamicsCRMObject>();
    }
}
