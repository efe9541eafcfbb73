namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    /// <summary>
    /// Free memory limits for one named node, used instead of the broker's FreeMemory.
    /// </summary>
    public class SpecificFreeMemory : FreeLimit
    {
        public string Name { get; set; }
    }
}
