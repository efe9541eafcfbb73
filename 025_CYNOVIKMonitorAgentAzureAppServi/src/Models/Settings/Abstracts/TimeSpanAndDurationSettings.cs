/*
 * Holds the warning and error time-span and duration thresholds shared by the subscription-level
 * and per-job triggered settings.
 */
namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings.Abstracts
{
    public abstract class TimeSpanAndDurationSettings
    {
        public string WarningTimeSpan { get; set; }

        public string ErrorTimeSpan { get; set; }

        public int DurationWarning { get; set; }

        public int DurationError { get; set; }
    }
}
