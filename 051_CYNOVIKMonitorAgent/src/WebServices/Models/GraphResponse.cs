/*
 * Shapes graph results: bar responses pair string labels with integer bar datasets, while line
 * responses pair numeric labels with line datasets and free-form options.
 */
using System.Collections.Generic;
using VALRITO.Models.Generic.Metrics.DataSet;
using VALRITO.Models.Generic.Metrics.Interfaces;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class GraphBarResponse
    {
        public string Name { get; set; }

        /// <summary>
        /// The property has only a getter, so every instance reports Bar and it cannot be set.
        /// </summary>
        public GraphType GraphType => GraphType.Bar;

        public List<string> Labels { get; set; }

        public List<BarIntDataSet> Datasets { get; set; }
    }

    public class GraphLineResponse
    {
        public string Name { get; set; }

        /// <summary>
        /// The property has only a getter, so every instance reports Line.
        /// </summary>
        public GraphType GraphType => GraphType.Line;

        public List<double> Labels { get; set; }

        public List<ILineDataSet> Datasets { get; set; }

        public object Options { get; set; }
    }

    public class IntDataSet
    {
        public List<int> data { get; set; }
    }

    public class DoubleDataSet
    {
        public List<double> data { get; set; }

    }
}
