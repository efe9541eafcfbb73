/*
 * Plain data holder for one log-file event: an application id, folder, filter, text warning and
 * error spans, and start and end patterns, all settable.
 */
namespace CYNOVIK.MonitorAgent.LogFileEvents.Models
{
    public class LogFileEvent
    {
        public int ApplicationId { get; set; }
        public string Name { get; set; }
        public string Folder { get; set; }
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
        public string Filter { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Start and end are separate RegexMatch objects, each null until assigned.
        /// </summary>
        public RegexMatch StartMatch { get; set; }
        public RegexMatch EndMatch { get; set; }

        public string ClearDateTime { get; set; }
    }
}
