using System.Collections.Generic;

namespace VALRITO.Models.Generic.Metrics.Interfaces
{
    /// <summary>
    /// The label and style of one line of a Chart.js line chart. The names are Chart.js's own
    /// dataset options, written as they are; colours are CSS colour strings such as
    /// "rgba(0,130,202,0.5)".
    /// </summary>
    public abstract class GraphDataSetLine : ILineDataSet
    {
        public string label { get; set; }

        public bool fill { get; set; }

        public float lineTension { get; set; }

        public int borderWidth { get; set; }

        public string backgroundColor { get; set; }

        public string borderColor { get; set; }

        public string borderCapStyle { get; set; }

        public List<string> borderDash { get; set; }

        public float borderDashOffset { get; set; }

        public string borderJoinStyle { get; set; }

        public string pointBorderColor { get; set; }

        public string pointBackgroundColor { get; set; }

        public int pointBorderWidth { get; set; }

        public int pointHoverRadius { get; set; }

        public string pointHoverBackgroundColor { get; set; }

        public string pointHoverBorderColor { get; set; }

        public int pointHoverBorderWidth { get; set; }

        public int pointRadius { get; set; }

        public int pointHitRadius { get; set; }
    }
}
