using System.Collections.Generic;
using VALRITO.Models.Generic.Metrics.Interfaces;

namespace VALRITO.Models.Generic.Metrics.DataSet
{
    /// <summary>
    /// A chart line of decimal values, one per label of the chart, oldest first.
    /// </summary>
    public class LineDoubleDataSet : GraphDataSetLine
    {
        public List<double> data { get; set; }
    }
}
