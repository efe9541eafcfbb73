/*
 * Wraps a list of MetricsInFile entries, which starts empty and not null.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class MetricsModel
    {
        public MetricsModel()
        {
            Metrics = new List<MetricsInFile>();
        }

        public List<MetricsInFile> Metrics { get; set; }
    }
}
