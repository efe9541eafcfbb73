namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    /// <summary>
    /// Free disk limits for one named node (e.g. rabbit@node1), used instead of the broker's FreeDisk.
    /// </summary>
    public class SpecificFreeDisk : FreeLimit
    {
        public string Name { get; set; }
    }
}
