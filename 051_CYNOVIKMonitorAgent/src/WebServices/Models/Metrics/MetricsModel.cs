/*
 * Wraps the per-endpoint metrics records in one root object whose list starts empty rather than
 * null.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models.Metrics
{
    using System.Collections.Generic;

    public class MetricsModel
    {
        public MetricsModel()
        {
            this.Metrics = new List<MetricsInFile>();
        }

        public List<MetricsInFile> Metrics { get; set; }
    }
}
