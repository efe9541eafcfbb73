namespace CYNOVIK.MonitorAgent.WMQ.Models.Settings
{
    /// <summary>
    /// Limits for one named queue, used instead of its queue manager's.
    /// </summary>
    public class SpecificQueue : QuotaTimeLimit
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
