/*
 * Holds the parameters for posting one message to a queue on a server. JSON reads and writes it
 * through the names in each attribute.
 */
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Actions
{
    public class MSMQPostMessage
    {
        [JsonProperty("server")] public string Server { get; set; }
        [JsonProperty("queueName")] public string QueueName { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
        /// <summary>
        /// Newtonsoft.Json reads and writes a byte array as a base64 string.
        /// </summary>
        [JsonProperty("message")] public byte[] Message { get; set; }
        [JsonProperty("isTransactional")] public bool IsTransactional { get; set; }
        [JsonProperty("formatterName")] public string FormatterName { get; set; }
        [JsonProperty("encoding")] public string Encoding { get; set; }
    }
    
}
