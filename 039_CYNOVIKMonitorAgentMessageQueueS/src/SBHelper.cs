/*
 * Reads Service Bus queues through a management client and turns them into display, status and
 * download data for a monitoring agent. An application name of the form
 * "subscription/resourceGroup/namespace" locates the settings entry and the namespace. The
 * namespace's first access policy supplies the connection string that every queue client here is
 * built from. GetQueueMessagesOnQueue reads dead-letter and active messages batch by batch through
 * PopulateQueueMessages; ActionListMessages pages and rates that list. GetResources gives each
 * queue a status from its dead-letter count, the configured limits and the age of its oldest
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Queues;
using VALRITO.Libraries.Common.Generic;
using Microsoft.ServiceBus.Messaging;
using CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.ViewModels;
using VALRITO.Libraries.Common.Generic.Api;
using VALRITO.Models.Generic.Api.Collection_Json;
using CYNOVIK.MonitorAgent.MessageQueue.Models.Data;
using VALRITO.Libraries.Common.Mustache;
using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using VALRITO.Models.Generic.File;
using Microsoft.ServiceBus;
using CYNOVIK.Libraries.Azure.Utils.Models;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies;
using CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Helper;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.MessageQueue.ServiceBus
{
    public partial class SBHelper : QueueEvaluationHelper
    {

        /// <summary>
        /// Picks the settings entry whose resource groups include the second segment of the
        /// application name; returns null when no entry matches.
        /// </summary>
        public static ServiceBusOption GetServiceBusQueueOption(List<ServiceBusOption> settingsModel, string applicationName)
        {
            // Needs at least two segments: "SubA/RG1/ns1" gives parts[1] = "RG1", while a name
            // without '/' makes parts[1] throw IndexOutOfRangeException.
            var parts = applicationName.Split('/');

            var serviceBusOption = settingsModel.FirstOrDefault(
                s => s.ResourceGroups.Any(rg => Strings.Compare(rg.Name, parts[1])));
            return serviceBusOption;
        }

        /// <summary>
        /// Returns the sections of the details view as Items. A "Service Bus" category gets only
        /// the subscription properties, with no call to Azure. Any other category gets the queue
        /// name, counters, general queue properties and subscription properties, in that order.
        /// </summary>
        public static List<Item> ActionQueueDetails(ServiceBusOption sbOption, string applicationName, string queueName, string categoryName, string cultureInfo)
        {
            var result = new List<Item>();

            // Segment 0 is shown as the subscription name and segment 2 is the namespace, so the
            // name needs three segments, e.g. "SubA/RG1/ns1" gives namespace "ns1".
            var appNameParts = applicationName.Split('/');
            var serviceBusNamespace = appNameParts[2];

            List<object> attributes;
            object azureProperties;
            // The category-level view stops here, before any manager or connection is created.
            if (Strings.Compare(categoryName, "Service Bus", true)) {
                attributes = new List<object>();
                attributes.Add(new { Name = "Subscription Name", Value = appNameParts[0] });
                attributes.Add(new { Name = "SubscriptionId", Value = sbOption.SubscriptionId });
                attributes.Add(new { Name = "Description", Value = sbOption.Description });
                attributes.Add(new { Name = "TenantId", Value = sbOption.TenantId });
                azureProperties = new {
                    HeaderName = "Azure Service Bus Properties",
                    Attributes = attributes
                };
                result.Add(new Item
                {
                    Data = azureProperties
                });
                return result;
            }

            // Every later call goes through this manager, so the namespace is reached with the
            // credentials of the given settings entry.
            var sbManager = GetServiceBusManager(sbOption);
            // Only the first policy is used. A null list ends in the "Queue could not be found"
            // exception below, and an empty list ends in the policy exception at the end.
            var policies = sbManager.GetServiceBusPolicies(serviceBusNamespace);
            if (policies != null)
            {
                var serviceBusPolicy = policies.FirstOrDefault();
                if (serviceBusPolicy != null)
                {
                    // Get primary key for policy
                    serviceBusPolicy = sbManager.GetServiceBusPolicyKeyList(serviceBusNamespace, serviceBusPolicy);

                    // The connection string depends on the key list fetched just above; the policy
                    // from the plain list is replaced by the result of that call before it is
                    // used.
                    var namespaceManager = NamespaceManager.CreateFromConnectionString(serviceBusPolicy.ConnectionStringFromPrimaryKey);
                    // Only a null result leads to the not-found branch below.
                    var serviceBusQueue = namespaceManager.GetQueue(queueName);

                    if (serviceBusQueue != null)
                    {
                        var queueCounterAttributes = new List<object>();
                        queueCounterAttributes.Add(new  {
                            Name = "ActiveMessageCount",
                            Value = serviceBusQueue.MessageCountDetails.ActiveMessageCount
                        });
                        queueCounterAttributes.Add(new  {
                            Name = "DeadLetterMessageCount",
                            Value = serviceBusQueue.MessageCountDetails.DeadLetterMessageCount
                        });
                        queueCounterAttributes.Add(new  {
                            Name = "ScheduledMessageCount",
                            Value = serviceBusQueue.MessageCountDetails.ScheduledMessageCount
                        });
                        queueCounterAttributes.Add(new  {
                            Name = "TransferDeadLetterMessageCount",
                            Value = serviceBusQueue.MessageCountDetails.TransferDeadLetterMessageCount
                        });
                        queueCounterAttributes.Add(new  {
                            Name = "TransferMessageCount",
                            Value = serviceBusQueue.MessageCountDetails.TransferMessageCount
                        });

                        // Each section is an anonymous object with a HeaderName and a list of
                        // Name/Value pairs, and the view reads it in that shape.
                        var queueCounters = new
                        {
                            HeaderName = "Queue counters",
                            Attributes = queueCounterAttributes
                        };

                        // The three timestamps are formatted for the caller's culture. Time spans
                        // go through ToReadableString, and the availability status is shown by its
                        // enum member name.
                        var generalAttributes = new List<object>();
                        generalAttributes.Add(new  {
                            Name = "AccessedAt",
                            Value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, serviceBusQueue.AccessedAt)
                        });
                        generalAttributes.Add(new  {
                            Name = "CreatedAt",
                            Value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, serviceBusQueue.CreatedAt)
                        });
                        generalAttributes.Add(new  {
                            Name = "AvailabilityStatus",
                            Value = Enum.GetName(typeof(EntityAvailabilityStatus), serviceBusQueue.AvailabilityStatus)
                        });
                        generalAttributes.Add(new  {
                            Name = "DefaultMessageTimeToLive",
                            Value = serviceBusQueue.DefaultMessageTimeToLive.ToReadableString()
                        });
                        generalAttributes.Add(new  {
                            Name = "DuplicateDetectionHistoryTimeWindow",
                            Value = serviceBusQueue.DuplicateDetectionHistoryTimeWindow.ToReadableString()
                        });
                        generalAttributes.Add(new  {
                            Name = "EnableBatchedOperations",
                            Value = serviceBusQueue.EnableBatchedOperations
                        });
                        generalAttributes.Add(new  {
                            Name = "EnableDeadLetteringOnMessageExpiration",
                            Value = serviceBusQueue.EnableDeadLetteringOnMessageExpiration
                        });
                        generalAttributes.Add(new  {
                            Name = "EnableExpress",
                            Value = serviceBusQueue.EnableExpress
                        });
                        generalAttributes.Add(new  {
                            Name = "EnablePartitioning",
                            Value = serviceBusQueue.EnablePartitioning
                        });
                        generalAttributes.Add(new  {
                            Name = "ForwardDeadLetteredMessagesTo",
                            Value = serviceBusQueue.ForwardDeadLetteredMessagesTo
                        });
                        generalAttributes.Add(new  {
                            Name = "ForwardTo",
                            Value = serviceBusQueue.ForwardTo
                        });
                        generalAttributes.Add(new  {
                            Name = "IsAnonymousAccessible",
                            Value = serviceBusQueue.IsAnonymousAccessible
                        });
                        generalAttributes.Add(new  {
                            Name = "IsReadOnly",
                            Value = serviceBusQueue.IsReadOnly
                        });
                        generalAttributes.Add(new  {
                            Name = "LockDuration",
                            Value = serviceBusQueue.LockDuration.ToReadableString()
                        });
                        generalAttributes.Add(new  {
                            Name = "MaxDeliveryCount",
                            Value = serviceBusQueue.MaxDeliveryCount
                        });
                        generalAttributes.Add(new  {
                            Name = "MaxSizeInMegabytes",
                            Value = serviceBusQueue.MaxSizeInMegabytes
                        });
                        generalAttributes.Add(new  {
                            Name = "MessageCount",
                            Value = serviceBusQueue.MessageCount
                        });
                        generalAttributes.Add(new  {
                            Name = "Path",
                            Value = serviceBusQueue.Path
                        });
                        generalAttributes.Add(new  {
                            Name = "RequiresDuplicateDetection",
                            Value = serviceBusQueue.RequiresDuplicateDetection
                        });
                        generalAttributes.Add(new  {
                            Name = "RequiresSession",
                            Value = serviceBusQueue.RequiresSession
                        });
                        generalAttributes.Add(new  {
                            Name = "SizeInBytes",
                            Value = serviceBusQueue.SizeInBytes
                        });
                        generalAttributes.Add(new  {
                            Name = "Status",
                            Value = serviceBusQueue.Status
                        });
                        generalAttributes.Add(new  {
                            Name = "SupportOrdering",
                            Value = serviceBusQueue.SupportOrdering
                        });
                        generalAttributes.Add(new  {
                            Name = "UpdatedAt",
                            Value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, serviceBusQueue.UpdatedAt)
                        });
                        generalAttributes.Add(new  {
                            Name = "UserMetadata",
                            Value = serviceBusQueue.UserMetadata
                        });

                        var general = new
                        {
                            HeaderName = "General",
                            Attributes = generalAttributes
                        };

                        // Built again here because the category branch above returned before this
                        // path.
                        attributes = new List<object>();
                        attributes.Add(new { Name = "Subscription Name", Value = appNameParts[0] });
                        attributes.Add(new { Name = "SubscriptionId", Value = sbOption.SubscriptionId });
                        attributes.Add(new { Name = "Description", Value = sbOption.Description });
                        attributes.Add(new { Name = "TenantId", Value = sbOption.TenantId });
                        azureProperties = new {
                            HeaderName = "Azure Service Bus Properties",
                            Attributes = attributes
                        };

                        var serviceBusQueueAttributes = new List<object>();
                        serviceBusQueueAttributes.Add(new { Name = "QueueName", Value = queueName });
                        var serviceBusQueueProperties = new {
                            HeaderName = "ServiceBus Queue",
                            Attributes = serviceBusQueueAttributes
                        };

                        // Build result
                        result.Add(new Item()
                        {
                            Data = serviceBusQueueProperties
                        });
                        // The list order (queue name, counters, general, subscription) is the
                        // order in which the sections are returned.
                        result.Add(new Item()
                        {
                            Data = queueCounters
                        });
                        result.Add(new Item()
                        {
                             Data = general
                        });
                        result.Add(new Item()
                        {
                            Data = azureProperties
                        });

                        return result;
                    }
                    else
                    {
                        // Raised when the namespace manager returns no queue for the given name.
                        throw new Exception(string.Format("Queue '{0}'could not be found", queueName));
                    }
                }
            }
            else
            {
                // Raised when the namespace returns no policy list at all.
                throw new Exception(string.Format("Queue '{0}'could not be found", queueName));
            }

            // Reached only when a policy list came back but held no entry.
            throw new Exception(string.Format("Policy '{0}'could not be found for namespace", serviceBusNamespace));

        }


        /// <summary>
        /// Packs one message body as a GZIP-compressed Transfer named after the message id. A null
        /// message, for example one already consumed, raises an exception instead.
        /// </summary>
        public static Transfer ActionGetMessageForDownloadAsZip(QueueMessage queueMessage)
        {
            if (queueMessage == null)
                throw new NullReferenceException("No body for Queue Message (message may already have been consumed or does no longer exists or is not accesible)");

            // The body is encoded as UTF-8 bytes under the message id. A single entry is added, so
            // First() below always reads that entry.
            var pathContentMapping = new Dictionary<string, byte[]>();
            pathContentMapping.Add(queueMessage.MessageId, Encoding.UTF8.GetBytes(queueMessage.Body));

            var downLoad = new Transfer();
            downLoad.ContentType = "application/octet-stream";
            downLoad.Format = FileFormat.GZIP;
            // Invalid file-name characters become '_'; on Windows an id such as "a:b/c" becomes
            // "a_b_c".
            var filename = pathContentMapping.First().Key;
            foreach (var rInvalidChar in Path.GetInvalidFileNameChars())
                filename = filename.Replace(rInvalidChar, '_');

            downLoad.Name = filename;
            // Not disposed with a using block: its bytes are read after the GZip stream has been
            // closed.
            var memoryStream = new MemoryStream();
            using (var gzipStream = new System.IO.Compression.GZipStream(memoryStream, System.IO.Compression.CompressionMode.Compress))
            {
                using (var currentFile = new System.IO.MemoryStream(pathContentMapping.First().Value))
                {
                    CopyTo(currentFile, gzipStream);
                }
            }

            // Read after the using block ends, because disposing the GZipStream writes the final
            // compressed block. ToArray still works once the MemoryStream is closed.
            var buffer = memoryStream.ToArray();
            downLoad.Size = buffer.Length;
            downLoad.Content = buffer;
            return downLoad;

        }

        /// <summary>
        /// Builds one Resource per queue in the namespace. A dead-letter count above zero gives
        /// Error. Otherwise the configured limits are evaluated, a disabled queue gives Warning,
        /// and the oldest message's enqueue time is compared with the error and warning spans.
        /// </summary>
        public static List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> GetResources(ServiceBusOption sbOptions, int applicationId, ServiceBusManager sbManager, string namespaceName, ServiceBusPolicy serviceBusPolicy, string cultureInfo)
        {
            var result = new List<CYNOVIK.Libraries.Contracts.DataContracts.Resource>();
            // The queue list, with its counts and status, comes from the manager; the policy is
            // used only to peek messages.
            foreach (var queue in sbManager.GetQueues(namespaceName)) {
                var resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
                {
                    ApplicationId = applicationId,
                    CategoryId = 11,
                    Name = queue.name
                };
                // Dead letters take priority: the limits and peek below are skipped for such a
                // queue.
                if (queue.deadLetterMessageCount > 0) {
                    resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Error;
                    resource.LogText = "Dead letter messages in queue";
                }
                else {
                    // A per-queue entry with an exactly matching name overrides the namespace-wide
                    // limits held in the settings entry itself.
                    var queueOptions = sbOptions.SpecificQueues.FirstOrDefault(q => String.Compare(q.QueueName, queue.name) == 0);
                    var setting = (CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings.TimeLimit) sbOptions;
                    if (queueOptions != null) {
                        setting = queueOptions;
                    }
                    // Evaluates the queue depth. DateTime.MaxValue is passed as the arrival time,
                    // and the oldest message's age is checked separately by the peek below.
                    resource.StatusCode = EvaluateMessages(setting, DateTime.MaxValue, queue.messageCount, out string log, "{0} the 1st message arrival on the queue is older than the threshold of {1}", "{0} the queue depth is above the threshold of {1} message(s)");
                    resource.LogText = log;
                    // Error and Critical from the depth check are kept as final; the later checks
                    // only run on lower statuses.
                    if (resource.StatusCode != ResourceStatusCode.Error && resource.StatusCode != ResourceStatusCode.Critical) {
                        // Compared in lower case, so "Disabled" or "DISABLED" also give Warning,
                        // with the status text as the log.
                        if (queue.status.ToLower() == "disabled") {
                            resource.StatusCode = ResourceStatusCode.Warning;
                            resource.LogText = string.Format("Queue is {0}", queue.status);
                        }
                        else {
                            // An empty queue is not peeked, so its status stays as the depth check
                            // left it.
                            if (queue.messageCount > 0) {
                                // A short-lived client per queue, built from the policy's
                                // primary-key connection string.
                                var queueClient = QueueClient.CreateFromConnectionString(serviceBusPolicy.ConnectionStringFromPrimaryKey, queue.name);
                                BrokeredMessage oldestMessage;
                                try
                                {
                                    // Peek does not lock or remove the message, so checking the
                                    // age leaves the queue unchanged.
                                    oldestMessage = queueClient.Peek();
                                }
                                finally
                                {
                                    // Closed in finally so a failed peek still releases the client
                                    // before the exception leaves the method.
                                    queueClient.Close();
                                }
                                if (oldestMessage != null) {
                                    var formattedDate = SourceHelper.GetCultureDateTimeFormat(cultureInfo, oldestMessage.EnqueuedTimeUtc.ToLocalTime());
                                    var timeLimit = setting.ErrorTimeSpan;
                                    // Example: ErrorTimeSpan 30 minutes and a message enqueued 45
                                    // minutes ago gives a cutoff 30 minutes back; the message is
                                    // older, so the status is Error.
                                    if (oldestMessage.EnqueuedTimeUtc <  DateTime.UtcNow.Subtract(timeLimit)) {
                                        resource.StatusCode = ResourceStatusCode.Error;
                                        resource.LogText = string.Format("Error, 1st message on queue arrived at '{0}'. {1} ).", formattedDate, timeLimit.ToReadableString());
                                    }
                                    // Example: WarningTimeSpan 10 minutes and a message 15 minutes
                                    // old passes the error check above but fails this cutoff,
                                    // giving Warning.
                                    timeLimit = setting.WarningTimeSpan;
                                    // A status already at Warning, for example from the depth
                                    // check, keeps its earlier log text; Error is never lowered.
                                    if (resource.StatusCode != ResourceStatusCode.Error && resource.StatusCode != ResourceStatusCode.Warning && oldestMessage.EnqueuedTimeUtc <  DateTime.UtcNow.Subtract(timeLimit)) {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Warning, 1st message on queue arrived at '{0}'. {1} ).", formattedDate, timeLimit.ToReadableString());
                                    }
                                }
                            }
                        }
                    }
                }
                // Every queue is added, including queues that end with the status left by
                // EvaluateMessages.
                result.Add(resource);
            }

            return result;
        }

        /// <summary>
        /// Returns one page of messages on a queue, each rated by its age against the queue's
        /// limits, with dead letters marked Error. The pagination total counts every message read,
        /// not just those on the page.
        /// </summary>
        public static ListMessagesViewModel ActionListMessages(List<ServiceBusOption> settingsModel, string resourceName, string applicationName, int numberOfItems, int page, string culturinfo)
        {
            var parts = applicationName.Split('/');
            var sbOption = GetServiceBusQueueOption(settingsModel, applicationName);
            // As in GetResources, a per-queue entry replaces the namespace-wide limits.
            var queueOption = sbOption.SpecificQueues.FirstOrDefault(q => String.Compare(q.QueueName, resourceName) == 0);

            var setting = (CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings.TimeLimit) sbOption;
            if (queueOption != null) {
                setting = queueOption;
            }

            var response = new ListMessagesViewModel()
            {
                Name = sbOption.Name,
                Sort = Order.Desc,
                WarningLimit = setting.WarningLimit,
                ErrorLimit = setting.ErrorLimit,
                WarningTimeSpan = setting.WarningTimeSpan.ToReadableString(),
                ErrorTimeSpan = setting.ErrorTimeSpan.ToReadableString()
            };

            // Reads with peek left at its default, so listing does not remove or lock messages.
            var messages = GetQueueMessagesOnQueue(sbOption, resourceName, parts[2]);
            // Set before paging so the total covers all dead-letter and active messages read.
            response.Pagination.TotalNumberOfItemsAvailable = messages.Count;
            response.Pagination.NumberOfItems = numberOfItems;
            response.Pagination.Page = page;

            foreach (var message in messages)
            {
                var mr = new ListMessagesRowViewModel
                {
                    MessageId = message.MessageId,
                    Time = SourceHelper.GetCultureDateTimeFormat(culturinfo, message.Timestamp),
                    DateTime = message.Timestamp,
                    Size = Doubles.ConvertByteSizeToString(message.Size),
                    StatusCode = EvaluateMessages(setting, message.Timestamp, null, out string log, "{0} the message arrival on the queue is older than the threshold of {1}", "{0} the queue depth is above the threshold of {1} message(s)"),
                    LogText = log

                };
                // Overrides the time-based rating and its log text.
                if (message.isDeadLetterMessage)
                {
                    mr.StatusCode = ResourceStatusCode.Error;
                    mr.LogText = "Dead letter message";
                }
                response.Messages.Add(mr);
            }

            // Sorted by arrival time ascending, then paged: 25 items on page 3 skip 50 and take
            // 25. Page 1 skips none, and a page below 1 gives a negative skip, which LINQ treats
            // as none.
            response.Messages = response.Messages.OrderBy(f => f.DateTime)
                                                 .Skip(numberOfItems * (page - 1))
                                                 .Take(numberOfItems)
                                                 .ToList();
            // Runs after the page slice, using the total and page values set earlier.
            response.Pagination.GeneratePages();
            return response;
        }

        /// <summary>
        /// Reads every message on the queue: dead letters first, then active messages. Each batch
        /// holds up to 25 messages. With peek set to false, the batches are received under a lock
        /// rather than peeked, and the message with the identifier is completed.
        /// </summary>
        public static List<QueueMessage> GetQueueMessagesOnQueue(ServiceBusOption sbOption, string queueName, string @namespace, string identifier = null, bool peek = true)
        {
            // An empty list is returned when the namespace yields no policy list.
            var result = new List<QueueMessage>();
            var sbManager = GetServiceBusManager(sbOption);
            var namespaces = sbManager.GetAllNamespaces();
            var policies = sbManager.GetServiceBusPolicies(@namespace);
            // Only a null list is handled; the first policy is used without a further null check.
            if (policies != null)
            {
                var serviceBusPolicy = policies.FirstOrDefault();
                // Replaces the policy with one carrying its keys, which the connection strings
                // below need.
                serviceBusPolicy = sbManager.GetServiceBusPolicyKeyList(@namespace, serviceBusPolicy);

                var namespaceManager = NamespaceManager.CreateFromConnectionString(serviceBusPolicy.ConnectionStringFromPrimaryKey);
                var queue = namespaceManager.GetQueue(queueName);

                // Counts are read once up front; a section whose count is zero is skipped, even if
                // messages arrive during the call.
                var queueMessageCount = queue.MessageCount;
                var deadLetterCount = queue.MessageCountDetails.DeadLetterMessageCount;

                // PeekLock lets received messages be completed one by one rather than removed on
                // receipt.
                QueueClient queueClient = QueueClient.CreateFromConnectionString(serviceBusPolicy.ConnectionStringFromPrimaryKey, queueName, ReceiveMode.PeekLock);
                try
                {

                // Dead letters are read first, so they come before active messages in the result.
                if (deadLetterCount > 0)
                {
                    var factory = MessagingFactory.CreateFromConnectionString(serviceBusPolicy.ConnectionStringFromPrimaryKey);
                    // Dead letters are read from the queue's dead-letter sub-path through a
                    // separate receiver from the factory.
                    var deadLetterClient = factory.CreateMessageReceiver(QueueClient.FormatDeadLetterPath(queueName));
                    try
                    {

                    // Each pass reads up to 25 messages; the loop ends only when a batch adds no
                    // messages, so a match on the identifier does not stop later batches.
                    while (true)
                    {
                        try
                        {
                            var messagesRead = 0;
                            var messages = peek ? deadLetterClient.PeekBatch(25) : deadLetterClient.ReceiveBatch(25);
                            if (PopulateQueueMessages(identifier, ref result, ref messagesRead, ref messages, true, peek) == 0)
                                break;
                        }
                        catch (MessagingException ex)
                        {
                            // Transient errors are swallowed and the loop fetches another batch;
                            // any other messaging error leaves the method.
                            if (!ex.IsTransient)
                            {
                                throw;
                            }
                        }
                    }
                    }
                    finally
                    {
                        // Closing in finally frees the receiver and factory even when a
                        // non-transient error is rethrown.
                        deadLetterClient.Close();
                        factory.Close();
                    }
                }

                // Active messages are read the same way as the dead letters, through the queue
                // client opened above.
                if (queueMessageCount > 0)
                {
                    while (true)
                    {
                        try
                        {
                            var messagesRead = 0;
                            // With peek set to false, the active messages are received under a
                            // lock, so the one with the identifier can be completed.
                            var messages = peek ? queueClient.PeekBatch(25) : queueClient.ReceiveBatch(25);
                            // An empty batch ends the loop before any messages are populated.
                            if (messages != null && messages.Count() == 0)
                                break;

                            // A zero count from the helper also ends the loop.
                            if (PopulateQueueMessages(identifier, ref result, ref messagesRead, ref messages, false, peek) == 0)
                                break;
                        }
                        catch (MessagingException ex)
                        {
                            // Same policy as for dead letters: retry on transient errors, rethrow
                            // the rest.
                            if (!ex.IsTransient)
                            {
                                throw;
                            }
                        }
                    }
                }

                }
                finally
                {
                    // Closes the queue client whichever path leaves the try block.
                    queueClient.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Converts one batch into QueueMessages appended to the shared list, and returns how many
        /// messages were read, including a matching one. A return of 0 means the batch was empty,
        /// which callers use to stop reading.
        /// </summary>
        private static int PopulateQueueMessages(string identifier, ref List<QueueMessage> queueMessages, ref int messagesRead, ref IEnumerable<BrokeredMessage> messages, bool isDeadLetter, bool peek)
        {
            foreach (var message in messages)
            {
                // Counted before the body is read, so a match still counts toward the return
                // value.
                messagesRead++;
                var queueMessage = new QueueMessage()
                {
                    isDeadLetterMessage = isDeadLetter,
                    MessageId = message.MessageId,
                    Label = message.Label,
                    Size = message.Size,
                    Timestamp = message.EnqueuedTimeUtc

                };
                // The body is read as a raw stream and decoded as text; disposing the reader and
                // stream releases the body stream of this message.
                using (var stream = message.GetBody<Stream>())
                using (var reader = new StreamReader(stream))
                    queueMessage.Body = reader.ReadToEnd();

                queueMessages.Add(queueMessage);

                // When receiving rather than peeking, the matching message is completed so it is
                // removed. A failure here reaches the caller, which reports it.
                if (!peek && identifier == queueMessage.MessageId)
                {
                    message.TimeToLive = new TimeSpan(1);
                    message.Complete();
                    break;
                }

                // Stops the batch at the match even when peeking; the remaining messages of this
                // batch are not added. With a null identifier no message id matches, so the whole
                // batch is added.
                if (identifier == queueMessage.MessageId)
                {
                    break;
                }
            }

            // The caller treats any value above zero as a reason to fetch another batch.
            return messagesRead;
        }

        /// <summary>
        /// Copies src to dest in 4096-byte chunks until Read returns 0 at end of stream; neither
        /// stream is closed or flushed here.
        /// </summary>
        private static void CopyTo(System.IO.Stream src, System.IO.Stream dest)
        {
            var bytes = new byte[4096];
            int cnt;

            // A short read only shortens this chunk; the loop ends only on a zero count.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Deserializes a message body written as binary XML by DataContractSerializer, the format
        /// BrokeredMessage uses for object bodies, into T.
        /// </summary>
        public T GetBody<T>(BrokeredMessage brokeredMessage)
        {
            Type payloadType = typeof(T);
            var stream = brokeredMessage.GetBody<Stream>();
            var serializer = new DataContractSerializer(payloadType);
            // Max quotas remove the reader's default limits on size and depth, so large bodies are
            // not rejected.
            var body = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
            var obj = serializer.ReadObject(body);
            // The cast throws InvalidCastException when the stored object is not a T.
            var data = (T)obj;

            return data;
        }

    }
}
