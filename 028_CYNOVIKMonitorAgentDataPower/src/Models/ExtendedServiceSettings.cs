using VALRITO.Libraries.Service.Models;

namespace CYNOVIK.MonitorAgent.DataPower.Models
{
    /// <summary>
    /// The service settings with the values of the JSON settings the work items read.
    /// </summary>
    public class ExtendedServiceSettings : ServiceSettings
    {
        public string CultureInfo { get; set; }
        public bool SkipObjectStatus { get; set; }
        public int DaysToKeepNotifications { get; set; }
        public string MonitorAgentConnectionString { get; set; }
    }
}
