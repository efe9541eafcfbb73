/*
 * Holds a named bar chart with string labels and integer datasets.
 */
using VALRITO.Models.Generic.Metrics.DataSet;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public class GraphBarResponse
    {
        public string Name { get; set; }
        /// <summary>
        /// No setter, so it always reports Bar.
        /// </summary>
        public GraphType GraphType { get { return GraphType.Bar; } }
        public List<string> Labels { get; set; }
        public List<BarIntDataSet> Datasets { get; set; }
    }
}
