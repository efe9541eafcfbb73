using CYNOVIK.MonitorAgent.BizTalk.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Metrics
{
    /// <summary>
    /// Named entry of throttling metrics for saving to file.
    /// </summary>
    public class MetricsInFile : IName
    {
        public MetricsInFile()
        {
            Throttling = new ThrottlingMetricsInFile();
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the performance.
        /// </summary>
        /// <value>
        /// The performance.
        /// </value>
        public ThrottlingMetricsInFile Throttling { get; set; }
    }
}
