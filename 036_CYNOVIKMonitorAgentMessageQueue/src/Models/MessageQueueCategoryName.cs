namespace CYNOVIK.MonitorAgent.MessageQueue.Models
{
    /// <summary>
    /// Contains the resource category names
    /// </summary>
    public static class MessageQueueCategoryName
    {
        /// <summary>
        /// The ActiveMQ Broker resource category
        /// </summary>
        public const string ActiveMqBroker = "ActiveMQ Broker";

        /// <summary>
        /// The ActiveMQ Queue resource category
        /// </summary>
        public const string ActiveMqQueue = "ActiveMQ Queue";

        /// <summary>
        /// The ActiveMQ Topic resource category
        /// </summary>
        public const string ActiveMqTopic = "ActiveMQ Topic";
    }
}
