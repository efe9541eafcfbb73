/*
 * Carries only the switch that enables continuous web job monitoring.
 */
namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings
{
    public class WebJobsContinuouSettings
    {
        public bool Enabled { get; set; }
    }
}
