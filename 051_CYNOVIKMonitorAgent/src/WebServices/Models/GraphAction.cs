/*
 * Describes a requested graph: its type, the resources to plot, and its name and time-range
 * options.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class GraphAction
    {
        public GraphType GraphType { get; set; }

        public List<SimpleResource> Resources { get; set; }

        public GraphOptions Options { get; set; }
    }
}
