// Part of the Azure management stand-in (see AzureManagementServer.cs): Service Bus namespaces of
// Microsoft.ServiceBus. Namespaces and their AuthorizationRules are plain data files; besides them:
//   POST .../namespaces/{ns}/AuthorizationRules/{rule}/listKeys   the file .../{rule}/listKeys.json
//   GET  .../namespaces/{ns}/queues                                the namespace's queues with their counts,
//        read through the Service Bus stand-in (stubs/Microsoft.ServiceBus) from the same folder the
//        agents' Service Bus client reads.
using System;
using System.Linq;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using Newtonsoft.Json.Linq;

namespace AzureManagementApi.Handlers
{
    public class ServiceBusHandler : IRouteHandler
    {
        public AzureResponse Handle(AzureRequest request, DataStore store)
        {
            var s = request.Segments;
            int p = Array.IndexOf(s, "Microsoft.ServiceBus");
            if (p < 0 || s.Length < p + 4 || s[p + 1] != "namespaces")
                return null;

            var namespaceName = s[p + 2];
            var rest = s.Skip(p + 3).ToArray();

            if (request.Method == "POST" && rest.Length == 3 && rest[0] == "AuthorizationRules" && rest[2] == "listKeys")
            {
                // The keys are whatever the stored listKeys file holds for this path, so a rule
                // with no such file gets 404 even if the rule's own data file exists. Azure
                // returns the keys of any rule that exists.
                var keys = store.Read(request.Path);
                return keys != null
                    ? AzureResponse.Json(keys.ToString())
                    : AzureResponse.Error(404, "ResourceNotFound", "The authorization rule '" + rest[1] + "' was not found.");
            }

            // Every queue comes back in one "value" array with no nextLink, and $skip and $top are
            // not read, whereas Azure honours them and pages long lists.
            if (request.Method == "GET" && rest.Length == 1 && rest[0] == "queues")
            {
                if (store.Read(string.Join("/", s.Take(p + 3))) == null)
                    return AzureResponse.Error(404, "ResourceNotFound", "The namespace '" + namespaceName + "' was not found.");

                var manager = NamespaceManager.CreateFromConnectionString("Endpoint=sb://" + namespaceName + ".servicebus.windows.net/");
                var queues = manager.GetQueues().Select(q => ToResource(request.Path, q));
                return AzureResponse.Json(new JObject(new JProperty("value", new JArray(queues))).ToString());
            }

            return null;
        }

        private static JObject ToResource(string queuesPath, QueueDescription queue)
        {
            return JObject.FromObject(new
            {
                id = "/" + queuesPath + "/" + queue.Path,
                name = queue.Path,
                type = "Microsoft.ServiceBus/Namespaces/Queues",
                properties = new
                {
                    sizeInBytes = queue.SizeInBytes,
                    messageCount = queue.MessageCount,
                    status = queue.Status.ToString(),
                    maxSizeInMegaBytes = queue.MaxSizeInMegabytes,
                    createdAt = queue.CreatedAt,
                    updatedAt = queue.UpdatedAt,
                    accessedAt = queue.AccessedAt,
                    supportOrdering = queue.SupportOrdering,
                    isAnonymousAccessible = queue.IsAnonymousAccessible,
                    countDetails = new
                    {
                        activeMessageCount = queue.MessageCountDetails.ActiveMessageCount,
                        deadLetterMessageCount = queue.MessageCountDetails.DeadLetterMessageCount,
                        scheduledMessageCount = queue.MessageCountDetails.ScheduledMessageCount,
                        transferMessageCount = queue.MessageCountDetails.TransferMessageCount,
                        transferDeadLetterMessageCount = queue.MessageCountDetails.TransferDeadLetterMessageCount
                    }
                }
            });
        }
    }
}
