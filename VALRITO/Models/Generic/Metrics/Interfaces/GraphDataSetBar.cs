namespace VALRITO.Models.Generic.Metrics.Interfaces
{
    /// <summary>
    /// The label and style of one series of a Chart.js bar chart, in Chart.js's own option names.
    /// </summary>
    public abstract class GraphDataSetBar
    {
        public string label { get; set; }

        public int borderWidth { get; set; }

        public string backgroundColor { get; set; }

        public string borderColor { get; set; }

        public bool borderSkipped { get; set; }

        public string hoverBackgroundColor { get; set; }

        public string hoverBorderColor { get; set; }

        public int hoverBorderWidth { get; set; }
    }
}
