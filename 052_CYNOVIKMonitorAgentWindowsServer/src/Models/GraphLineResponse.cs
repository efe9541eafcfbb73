/*
 * Holds a named line chart with numeric labels, interface-typed line datasets and untyped options.
 */
using VALRITO.Models.Generic.Metrics.Interfaces;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public class GraphLineResponse
    {
        public string Name { get; set; }
        /// <summary>
        /// Has no setter, so it always reports Line.
        /// </summary>
        public GraphType GraphType { get { return GraphType.Line; } }
        public List<double> Labels { get; set; }
        public List<ILineDataSet> Datasets { get; set; }
        public Object Options { get; set; }
    }
}
