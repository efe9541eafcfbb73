/*
 * Plain data types for a chart request: GraphAction bundles a chart kind, a resource list and an
 * options string, alongside enums for chart kinds and connection protocols.
 */
namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    using System.Collections.Generic;

    public class GraphAction
    {
        private CYNOVIK.MonitorAgent.DynamicsCRM.Models.GraphType graphType;
        public CYNOVIK.MonitorAgent.DynamicsCRM.Models.GraphType GraphType { get { return graphType; } set { graphType = value; } }

        /// <summary>
        /// Not initialized here, so Resources stays null until a caller assigns a list.
        /// </summary>
        private List<SimpleResource> resources;
        public List<SimpleResource> Resources { get { return resources; } set { resources = value; } }

        /// <summary>
        /// Free-form text, with no parsing or format checks in this class.
        /// </summary>
        private string options;
        public string Options { get { return options; } set { options = value; } }
    }

    public enum GraphType
    {
        Line,
        Bar,
        Pie
    }

    public enum Protocol
    {
        JSON,
        SSH,
        Telnet
    }
}
