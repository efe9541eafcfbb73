namespace CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings
{
    /// <summary>
    /// A resource group whose Service Bus namespaces are monitored.
    /// </summary>
    public class ResourceGroupSettings
    {
        public string Name { get; set; }
    }
}
