/*
 * Describes a graph request: which kind to draw, which resources, and its options.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public class GraphAction
    {
        public GraphType GraphType { get; set; }
        public List<SimpleResource> Resources { get; set; }
        public GraphOptions Options { get; set; }
    }
}
