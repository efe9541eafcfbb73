/*
 * Describes one monitored endpoint by name and address, together with its response-time history,
 * for storing in a file.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models.Metrics
{
    using System;

    using CYNOVIK.MonitorAgent.WebServices.Models.Interfaces;

    public class MetricsInFile : INameUri
    {
        public MetricsInFile()
        {
            // ResponseTime is never null after construction.
            this.ResponseTime = new ResponseTimeMetricsInFile();
        }

        public string Name { get; set; }

        public string Uri { get; set; }

        public ResponseTimeMetricsInFile ResponseTime { get; set; }
    }
}
