using System.Collections.Generic;
using VALRITO.Models.Generic.Metrics.Interfaces;

namespace VALRITO.Models.Generic.Metrics.DataSet
{
    /// <summary>
    /// A chart bar series of whole numbers (counts), one per label of the chart.
    /// </summary>
    public class BarIntDataSet : GraphDataSetBar
    {
        public List<int> data { get; set; }
    }
}
