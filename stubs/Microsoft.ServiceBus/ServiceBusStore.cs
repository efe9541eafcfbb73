// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The namespaces live in a folder on this machine, {temp}/ServiceBus. A namespace is the folder named by its connection string's Endpoint host
// (e.g. sb://orders-bus.servicebus.windows.net/ -> orders-bus.servicebus.windows.net); a queue is a
// folder in it, with an optional queue.json (QueueDescription settings, e.g. {"MaxSizeInMegabytes":1024,
// "Status":"Disabled"}); its messages are the *.json files of its folder "messages", each
//   {"MessageId":"m1","Label":"order","ContentType":"text/plain","EnqueuedTimeUtc":"2026-12-13T10:00:00Z","Body":"..."}
// and its dead-letter sub-queue is the queue folder "$DeadLetterQueue" laid out the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ServiceBus.Messaging;
using Newtonsoft.Json;

namespace Microsoft.ServiceBus
{
    internal class ServiceBusStore
    {
        internal const string DeadLetterQueueName = "$DeadLetterQueue";

        private readonly Uri _endpoint;

        internal ServiceBusStore(string connectionString)
        {
            _endpoint = ServiceBusConnectionString.GetEndpoint(connectionString);
            NamespaceFolder = Path.Combine(Path.GetTempPath(), "ServiceBus", _endpoint.Host);
        }

        internal string NamespaceFolder { get; private set; }

        internal string EntityFolder(string path)
        {
            return Path.Combine(NamespaceFolder, path.Replace('/', Path.DirectorySeparatorChar));
        }

        internal IEnumerable<string> QueuePaths()
        {
            return Directory.Exists(NamespaceFolder)
                ? Directory.GetDirectories(NamespaceFolder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
        }

        internal QueueDescription ReadQueue(string path)
        {
            var folder = EntityFolder(path);
            if (!Directory.Exists(folder))
            {
                throw new MessagingException(string.Format("The messaging entity '{0}{1}' could not be found.", _endpoint, path), false);
            }

            var settings = Path.Combine(folder, "queue.json");
            var queue = File.Exists(settings)
                ? JsonConvert.DeserializeObject<QueueDescription>(File.ReadAllText(settings))
                : new QueueDescription { MaxSizeInMegabytes = 1024, MaxDeliveryCount = 10, LockDuration = TimeSpan.FromMinutes(1), DefaultMessageTimeToLive = TimeSpan.MaxValue };

            var active = ReadMessages(path);
            var deadLetters = ReadMessages(path + "/" + DeadLetterQueueName);
            queue.Path = path;
            queue.MessageCountDetails = new MessageCountDetails { ActiveMessageCount = active.Count, DeadLetterMessageCount = deadLetters.Count };
            queue.MessageCount = active.Count + deadLetters.Count;
            queue.SizeInBytes = active.Concat(deadLetters).Sum(m => m.Size);
            queue.CreatedAt = Directory.GetCreationTimeUtc(folder);
            queue.UpdatedAt = File.Exists(settings) ? File.GetLastWriteTimeUtc(settings) : queue.CreatedAt;
            queue.AccessedAt = Directory.GetLastWriteTimeUtc(folder);
            queue.AvailabilityStatus = EntityAvailabilityStatus.Available;
            return queue;
        }

        /// <summary>
        /// The messages of an entity (queue or dead-letter sub-queue), oldest first.
        /// </summary>
        internal List<BrokeredMessage> ReadMessages(string path)
        {
            var folder = Path.Combine(EntityFolder(path), "messages");
            if (!Directory.Exists(folder))
            {
                return new List<BrokeredMessage>();
            }

            return Directory.GetFiles(folder, "*.json")
                .Select(f =>
                {
                    var message = JsonConvert.DeserializeObject<BrokeredMessage>(File.ReadAllText(f));
                    message.File = f;
                    return message;
                })
                .OrderBy(m => m.EnqueuedTimeUtc).ThenBy(m => m.File, StringComparer.Ordinal).ToList();
        }
    }
}
