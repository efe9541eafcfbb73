using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Metrics
{
    /// <summary>
    /// Root of the saved metrics; the list starts empty.
    /// </summary>
    public class MetricsModel
    {
        public MetricsModel()
        {
            Metrics = new List<MetricsInFile>();
        }

        /// <summary>
        /// Gets or sets the metrics.
        /// </summary>
        /// <value>
        /// The metrics.
        /// </value>
        public List<MetricsInFile> Metrics { get; set; }
    }
}
