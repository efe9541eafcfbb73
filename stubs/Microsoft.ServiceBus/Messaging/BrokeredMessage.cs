// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Microsoft.ServiceBus.Messaging
{
    /// <summary>
    /// A message read from a queue's folder: one JSON file, its Body the message text.
    /// </summary>
    public class BrokeredMessage
    {
        public string MessageId { get; set; }
        public string Label { get; set; }
        public string ContentType { get; set; }
        public DateTime EnqueuedTimeUtc { get; set; }
        public TimeSpan TimeToLive { get; set; }

        [JsonProperty]
        internal string Body { get; set; }

        public long Size
        {
            get { return Encoding.UTF8.GetByteCount(Body ?? string.Empty); }
        }

        /// <summary>
        /// The file the message was read from.
        /// </summary>
        [JsonIgnore]
        internal string File { get; set; }

        /// <summary>
        /// True when it was received under a lock (PeekLock), so it can be completed.
        /// </summary>
        [JsonIgnore]
        internal bool IsLocked { get; set; }

        /// <summary>
        /// The body as a stream (the form the callers read).
        /// </summary>
        public T GetBody<T>()
        {
            if (typeof(T) != typeof(Stream))
            {
                throw new NotSupportedException("The stand-in hands the body out as a Stream only.");
            }

            return (T)(object)new MemoryStream(Encoding.UTF8.GetBytes(Body ?? string.Empty));
        }

        /// <summary>
        /// Removes a message received under a lock from its queue; a peeked message holds no lock.
        /// </summary>
        public void Complete()
        {
            if (!IsLocked)
            {
                throw new InvalidOperationException("The operation cannot be completed because the message was not received under a lock (it was peeked, or received and deleted).");
            }

            System.IO.File.Delete(File);
            IsLocked = false;
        }
    }
}
