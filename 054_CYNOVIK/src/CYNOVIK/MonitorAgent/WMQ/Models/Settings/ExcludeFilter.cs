namespace CYNOVIK.MonitorAgent.WMQ.Models.Settings
{
    /// <summary>
    /// A regular expression; queues whose name matches it are left out.
    /// </summary>
    public class ExcludeFilter
    {
        public string Filter { get; set; }
    }
}
