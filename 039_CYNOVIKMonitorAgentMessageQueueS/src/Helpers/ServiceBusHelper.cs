/*
 * Reads Azure Service Bus queues through a management layer and turns them into monitoring
 * results, detail panels, paged message listings and compressed downloads. An application name of
 * the form "subscription/resourceGroup/namespace" is split on '/' throughout: part 0 is shown as
 * the subscription name, part 1 selects the ServiceBusOption by resource group, and part 2 names
 * the namespace. Most methods call GetServiceBusManager, which builds a new manager from the
 * option's credentials on every call, so no connection state is shared between calls. GetResources
 * grades each queue from dead-letter counts, the inherited EvaluateMessages, size quotas, disabled
 * status and the age of the first peeked message. GetQueueMessagesOnQueue reads dead-letter and
 * then active messages in batches of 25 through PopulateQueueMessages, and feeds
 * ActionListMessages and the download method.
 */
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Queues;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.File;
//TMPusing VALRITO.Libraries.Common.Mustache;
using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Helpers;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Helper;
using CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.ViewModels;

using SourceHelper = CYNOVIK.MonitorAgent.MessageQueue.Base.Helper.SourceHelper;
using ListMessagesRowViewModel = CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels.ListMessagesRowViewModel;
namespace CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Helpers
{
    /// <summary>
    /// Service Bus helper class
    /// </summary>
    public class ServiceBusHelper : QueueEvaluationHelper
    {
        #region Public Methods and Operators

        /// <summary>
        /// Resolves the namespace from part 2 of the application name, takes the first policy of
        /// that namespace, loads its keys to get a primary-key connection string, and asks a
        /// NamespaceManager for the queue. It returns null when the policy list is empty or the
        /// first entry is null, and throws only when the policy list itself is null.
        /// </summary>
        public static QueueDescription GetQueueDescription(ServiceBusOption sbOption, string applicationName, string queueName, string cultureInfo)
        {
            // For "subA/rg1/ns1" the parts are ["subA", "rg1", "ns1"], so ns1 is the namespace; a
            // name with fewer than three parts throws IndexOutOfRangeException at parts[2].
            var parts = applicationName.Split('/');
            var namespaceNametoMatchAgainst = parts[2];

            // Get servicebus Credentials
            var sbManager = GetServiceBusManager(sbOption);
            var policies = sbManager.GetServiceBusPolicies(namespaceNametoMatchAgainst);
            if (policies != null)
            {
                var policy = policies.FirstOrDefault();
                if (policy != null)
                {
                    // The policy from the list is replaced by the one returned with its key list,
                    // because the connection string on the next line is built from that key.
                    policy = sbManager.GetServiceBusPolicyKeyList(namespaceNametoMatchAgainst, policy);
                    NamespaceManager namespaceManager = NamespaceManager.CreateFromConnectionString(policy.ConnectionStringFromPrimaryKey);
                    QueueDescription queueDescription = namespaceManager.GetQueue(queueName);

                    if (queueDescription != null)
                    {
                        return queueDescription;
                    }
                }
            }
            else
            {
                throw new Exception($"Policy '{namespaceNametoMatchAgainst}'could not be found for namespace");
            }

            // Reached when no usable policy or queue description was found; callers such as
            // ActionQueueDetails treat null as "queue not found".
            return null;
        }

        /// <summary>
        /// Picks the first option that has a resource group matching part 1 of the application
        /// name, as judged by Strings.Compare; returns null when none matches, and throws
        /// IndexOutOfRangeException if the name has no '/'.
        /// </summary>
        public static ServiceBusOption GetServiceBusQueueOption(List<ServiceBusOption> settingsModel, string applicationName)
        {
            var parts = applicationName.Split('/');
            ServiceBusOption sbOption = settingsModel.FirstOrDefault(s => s.ResourceGroups.Any(rg => Strings.Compare(rg.Name, parts[1])));
            return sbOption;
        }

        /// <summary>
        /// Builds the panels for a details view as a list of Item objects, each wrapping an
        /// anonymous object with a Heading and a Properties list of key/value pairs. For the
        /// "Service Bus" category it returns subscription and namespace panels. For any other
        /// category it describes the named queue, and it throws if the queue cannot be found.
        /// </summary>
        public static List<Item> ActionQueueDetails(ServiceBusOption sbOption, string applicationName, string queueName, 
            string categoryName, string cultureInfo)
        {
            List<Item> items = new List<Item>();

            var parts = applicationName.Split('/');
            var namespaceNametoMatchAgainst = parts[2];

            // Get servicebus Credentials
            var sbManager = GetServiceBusManager(sbOption);

            // The category branch returns early, so no queue lookup is made for a "Service Bus"
            // request.
            if (Strings.Compare(categoryName, "Service Bus", true))
            #region Service Bus

            {
                List<object> serviceBusList = new List<object>();
                serviceBusList.Add(new { key = "Subscription Name", value = parts[0] });
                serviceBusList.Add(new { key = "SubscriptionId", value = sbOption.SubscriptionId });
                serviceBusList.Add(new { key = "Description", value = sbOption.Description });
                serviceBusList.Add(new { key = "TenantId", value = sbOption.TenantId });

                // Each namespace the manager lists becomes a pair with its resource group as key
                // and its name as value, so several namespaces in one group repeat the same key.
                List<object> namespaces = new List<object>();
                List<Namespace> nameSpaces = sbManager.GetAllNamespaces();
                foreach (Namespace n in nameSpaces)
                {
                    namespaces.Add(new { key = n.resourceGroup, value = n.name });
                }

                // The same namespace list appears twice: once inside the properties panel and once
                // as its own "Namespaces" panel.
                var azureServiceBusProps = new { Heading = "Azure Service Bus Properties", Properties = serviceBusList, Namespaces = namespaces };

                var azureServiceBus = new { Heading = "Namespaces", Properties = namespaces };

                items.Add(new Item { Data = azureServiceBusProps });
                items.Add(new Item { Data = azureServiceBus });

                return items;
            }            

            #endregion

            // Can also throw from inside GetQueueDescription when the namespace has no policy
            // list; a null result falls through to the exception at the end.
            QueueDescription queueDescription = GetQueueDescription(sbOption, applicationName, queueName, cultureInfo);

            if (queueDescription != null)
            {
                // The counters come from MessageCountDetails, which splits the total into active,
                // dead-letter, scheduled and transfer counts.
                List<object> queueCountersList = new List<object>();
                queueCountersList.Add(new
                {
                    key = "ActiveMessageCount",
                    value = queueDescription.MessageCountDetails.ActiveMessageCount
                });
                queueCountersList.Add(new
                {
                    key = "DeadLetterMessageCount",
                    value = queueDescription.MessageCountDetails.DeadLetterMessageCount
                });
                queueCountersList.Add(new
                {
                    key = "ScheduledMessageCount",
                    value = queueDescription.MessageCountDetails.ScheduledMessageCount
                });
                queueCountersList.Add(new
                {
                    key = "TransferDeadLetterMessageCount",
                    value = queueDescription.MessageCountDetails.TransferDeadLetterMessageCount
                });
                queueCountersList.Add(new
                {
                    key = "TransferMessageCount",
                    value = queueDescription.MessageCountDetails.TransferMessageCount
                });

                var queueCounters = new { Heading = "Queue counters", Properties = queueCountersList };
                
                // Timestamps are formatted for the requested culture and TimeSpan settings are
                // rendered with ToReadableString; the other values are added as raw property
                // values.
                List<object> generalList = new List<object>();
                generalList.Add(new
                {
                    key = "AccessedAt",
                    value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, queueDescription.AccessedAt)
                });
                generalList.Add(new
                {
                    key = "CreatedAt",
                    value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, queueDescription.CreatedAt)
                });
                // Enum.GetName gives the member name as text, for example "Available", instead of
                // the numeric value.
                generalList.Add(new { key = "AvailabilityStatus", value = Enum.GetName(typeof(EntityAvailabilityStatus), queueDescription.AvailabilityStatus) });
                generalList.Add(new
                {
                    key = "DefaultMessageTimeToLive",
                    value = queueDescription.DefaultMessageTimeToLive.ToReadableString()
                });
                generalList.Add(new
                {
                    key = "DuplicateDetectionHistoryTimeWindow",
                    value = queueDescription.DuplicateDetectionHistoryTimeWindow.ToReadableString()
                });
                generalList.Add(new { key = "EnableBatchedOperations", value = queueDescription.EnableBatchedOperations });
                generalList.Add(new
                {
                    key = "EnableDeadLetteringOnMessageExpiration",
                    value = queueDescription.EnableDeadLetteringOnMessageExpiration
                });
                generalList.Add(new { key = "EnableExpress", value = queueDescription.EnableExpress });
                generalList.Add(new { key = "EnablePartitioning", value = queueDescription.EnablePartitioning });
                generalList.Add(new
                {
                    key = "ForwardDeadLetteredMessagesTo",
                    value = queueDescription.ForwardDeadLetteredMessagesTo
                });
                generalList.Add(new { key = "ForwardTo", value = queueDescription.ForwardTo });
                generalList.Add(new { key = "IsAnonymousAccessible", value = queueDescription.IsAnonymousAccessible });
                generalList.Add(new { key = "IsReadOnly", value = queueDescription.IsReadOnly });
                generalList.Add(new { key = "LockDuration", value = queueDescription.LockDuration.ToReadableString() });
                generalList.Add(new { key = "MaxDeliveryCount", value = queueDescription.MaxDeliveryCount });
                generalList.Add(new { key = "MaxSizeInMegabytes", value = queueDescription.MaxSizeInMegabytes });
                generalList.Add(new { key = "MessageCount", value = queueDescription.MessageCount });
                generalList.Add(new { key = "Path", value = queueDescription.Path });
                generalList.Add(new
                {
                    key = "RequiresDuplicateDetection",
                    value = queueDescription.RequiresDuplicateDetection
                });
                generalList.Add(new { key = "RequiresSession", value = queueDescription.RequiresSession });
                generalList.Add(new { key = "SizeInBytes", value = queueDescription.SizeInBytes });
                generalList.Add(new { key = "Status", value = queueDescription.Status });
                generalList.Add(new { key = "SupportOrdering", value = queueDescription.SupportOrdering });
                generalList.Add(new
                {
                    key = "UpdatedAt",
                    value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, queueDescription.UpdatedAt)
                });
                generalList.Add(new { key = "UserMetadata", value = queueDescription.UserMetadata });

                var general = new { Heading = "General", Properties = generalList };

                // Unlike the category branch, this copy of the subscription panel carries no
                // namespace list.
                List<object> serviceBusList = new List<object>();
                serviceBusList.Add(new { key = "Subscription Name", value = parts[0] });
                serviceBusList.Add(new { key = "SubscriptionId", value = sbOption.SubscriptionId });
                serviceBusList.Add(new { key = "Description", value = sbOption.Description });
                serviceBusList.Add(new { key = "TenantId", value = sbOption.TenantId });

                var azureServiceBusProps = new { Heading = "Azure Service Bus Properties", Properties = serviceBusList };

                List<object> serviceBusQueueList = new List<object>();
                serviceBusQueueList.Add(new { key = "QueueName", value = queueName });

                var azureServiceBus = new { Heading = "ServiceBus Queue", Properties = serviceBusQueueList };

                // The panels are added in this order, queue name, counters, general and
                // subscription, which is the order the caller receives them in.
                items.Add(new Item { Data = azureServiceBus });
                items.Add(new Item { Data = queueCounters });
                items.Add(new Item { Data = general });
                items.Add(new Item { Data = azureServiceBusProps });

                return items;
            }
            
            // Thrown only when GetQueueDescription returned null.
            throw new Exception($"Queue '{queueName}'could not be found");
        }

        /// <summary>
        /// Packs one or more queue messages into a single gzip-compressed Transfer. The message
        /// bodies are re-encoded as UTF-8 and keyed by message id. One message is compressed on its
        /// own, and several are first combined by MSMQHelper.MessagePackageStream. Null or empty
        /// input throws NullReferenceException.
        /// </summary>
        public static Transfer ActionGetMessageForDownloadAsZip(List<QueueMessage> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                throw new NullReferenceException("No body for Queue Message (message may already have been consumed or does no longer exists or is not accessible)");
            }

            Dictionary<string, byte[]> fileGroup = new Dictionary<string, byte[]>();

            foreach (QueueMessage m in messages)
            {
                // Keys are message ids, so two messages with the same id make Dictionary.Add throw
                // ArgumentException.
                fileGroup.Add(m.MessageId, System.Text.Encoding.UTF8.GetBytes(m.Body));
            }

            Transfer File = new Transfer()
            {
                ContentType = "application/octet-stream"
            };

            // The first dictionary key is cleaned by replacing every character that
            // Path.GetInvalidFileNameChars reports with '_'; for example "a/b:c" becomes "a_b_c"
            // on Windows.
            var fileName = fileGroup.First().Key;
            foreach (char c in Path.GetInvalidFileNameChars()) { fileName = fileName.Replace(c, '_'); }

            // Both branches set GZIP; only the name differs, a new GUID plus ".zip" for several
            // messages or the cleaned message id for one.
            if (messages.Count > 1)
            {
                File.Format = FileFormat.GZIP;
                File.Name = Guid.NewGuid().ToString() + ".zip";

            }
            else
            {
                File.Format = FileFormat.GZIP;
                File.Name = fileName;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gs = new GZipStream(ms, CompressionMode.Compress))
                {
                    // The source stream depends on the same count test as the file name, so a
                    // single message is compressed as its raw body bytes.
                    using (Stream m = messages.Count > 1 ? MSMQHelper.MessagePackageStream(fileGroup) : new MemoryStream(fileGroup.First().Value))
                    {
                        try
                        {
                            CopyTo(m, gs);
                        }
                        finally
                        {
                            // The source is closed in finally even when the copy throws, before
                            // the using block disposes it again.
                            m.Close();
                        }
                    }
                }

                // ToArray runs after the GZipStream's using block has ended, so the compressed
                // data and its trailer have been written; MemoryStream.ToArray still works after
                // the stream is closed.
                var data = ms.ToArray();
                File.Size = data.LongLength;
                File.Content = data;
            }

            return File;
        }

        /// <summary>
        /// Gets a list of resources
        /// </summary>
        /// <param name="sbOptions"></param>
        /// <param name="applicationId"></param>
        /// <param name="sbManager"></param>
        /// <param name="namespaceName"></param>
        /// <param name="serviceBusPolicy"></param>
        /// <param name="cultureInfo"></param>
        /// <returns></returns>
        public static List<Resource> GetResources(ServiceBusOption sbOptions, int applicationId, ServiceBusManager sbManager, string namespaceName, ServiceBusPolicy serviceBusPolicy, string cultureInfo)
        {
            // Builds one Resource per queue in the namespace and grades it. Dead-letter messages
            // give Error at once and end the checks for that queue. Otherwise the status comes in
            // turn from EvaluateMessages, then the size quotas, then either the disabled status or
            // the age of the first message. Later steps mostly refine, rather than overwrite, an
            // Error or Unavailable result.
            List<Resource> Resources = new List<Resource>();

            #region Resources

            foreach (Queue queue in sbManager.GetQueues(namespaceName))
            {
                var item = new Resource
                {
                    ApplicationId = applicationId,
                    CategoryId = 11,
                    Name = queue.name
                };

                // Check for Deadletter messages

                if (queue.deadLetterMessageCount > 0)
                {
                    // This branch skips the quota, status and age checks below, so the dead-letter
                    // text is the only log text for such a queue.
                    item.StatusCode = ResourceStatusCode.Error;
                    item.LogText = "Dead letter messages in queue";
                }
                else
                {
                    // A per-queue override is matched by exact name with string.Compare, which is
                    // case-sensitive; when none matches, the option's own limits are used through
                    // the cast below.
                    var specificQueue =
                        sbOptions.SpecificQueues.FirstOrDefault(q => string.Compare(q.QueueName, queue.name) == 0);
                    var timeLimitDefinition = (QuotaTimeLimit)sbOptions;

                    if (specificQueue != null)
                    {
                        timeLimitDefinition = specificQueue;
                    }
                    // With DateTime.MaxValue as the arrival time, this call judges the queue by
                    // its message count; the arrival-time check is made further down from a peeked
                    // message.
                    if (sbOptions.EvaluationType != EvaluationType.Size)
                    {
                        string logText;
                        item.StatusCode = EvaluateMessages(timeLimitDefinition, DateTime.MaxValue,
                            queue.messageCount, out logText,
                            "{0} the 1st message arrival on the queue is older than the threshold of {1}",
                            "{0} the queue depth is above the threshold of {1} message(s)");
                        item.LogText = logText;
                    }

                    // The size check runs only for Size or Both, and only when the status is not
                    // already Error or Unavailable.
                    if ((item.StatusCode != ResourceStatusCode.Error &&
                         item.StatusCode != ResourceStatusCode.Unavailable) &&
                        (sbOptions.EvaluationType == EvaluationType.Both ||
                        sbOptions.EvaluationType == EvaluationType.Size))
                    {
                        // Size is converted from bytes to megabytes and compared with a percentage
                        // of the maximum size. Example: 52,428,800 bytes is 50 MB; with
                        // MaxSizeInMegaBytes 1024 and ErrorQuota 80 the limit is 819.2 MB, and
                        // with WarningQuota 4 the limit is 40.96 MB, so the result is Warning.
                        if ((queue.sizeInBytes / 1024f / 1024f) >
                            sbOptions.ErrorQuota / 100f * queue.MaxSizeInMegaBytes)
                        {
                            item.StatusCode = ResourceStatusCode.Error;
                            item.LogText = "Quota exceeded, the allocated size is above the configured error threshold";
                        }
                        else if ((queue.sizeInBytes / 1024f / 1024f) >
                                 sbOptions.WarningQuota / 100f * queue.MaxSizeInMegaBytes)
                        {
                            item.StatusCode = ResourceStatusCode.Warning;
                            item.LogText =
                                "Quota exceeded, the allocated size is above the configured warning threshold";
                        }
                    }
                    // The status string is compared in lower case, so "Disabled" and "disabled"
                    // both match; a disabled queue is never peeked.
                    if (queue.status.ToLower() == "disabled")
                    {
                        if (item.StatusCode != ResourceStatusCode.Error && item.StatusCode != ResourceStatusCode.Unavailable)
                        {
                            item.StatusCode = ResourceStatusCode.Warning;
                            item.LogText = $"Queue is {queue.status}";
                        }
                    }
                    else
                    {
                        // Runs for any evaluation type, including Size, whenever the queue reports
                        // messages.
                        if (queue.messageCount > 0)
                        {
                            //Establish Queue
                            QueueClient client = QueueClient.CreateFromConnectionString(
                                serviceBusPolicy.ConnectionStringFromPrimaryKey, queue.name);

                            // Read message from queue
                            BrokeredMessage dlMessage;
                            try
                            {
                                // Peek reads the next message without locking or removing it, and
                                // the client is closed in finally whether or not the peek
                                // succeeds.
                                dlMessage = client.Peek();
                            }
                            finally
                            {
                                client.Close();
                            }

                            if (dlMessage != null)
                            {
                                var messageTime = SourceHelper.GetCultureDateTimeFormat(cultureInfo,
                                    dlMessage.EnqueuedTimeUtc.ToLocalTime());

                                // Check if the message is within the configured error time Limit
                                TimeSpan timeSpan = timeLimitDefinition.ErrorTimeSpan;

                                // This check sets Error regardless of the status set above, so an
                                // old first message overrides quota or count results.
                                if (dlMessage.EnqueuedTimeUtc <
                                    DateTime.UtcNow.Subtract(timeSpan))
                                {
                                    item.StatusCode = ResourceStatusCode.Error;
                                    item.LogText =
                                        $"Error, 1st message on queue arrived at '{messageTime}'. {timeSpan.ToReadableString()} ).";
                                }

                                // Check if the message is within the configured warning time Limit
                                timeSpan = timeLimitDefinition.WarningTimeSpan;
                                // Example: with ErrorTimeSpan 1 hour, WarningTimeSpan 15 minutes
                                // and a message enqueued 30 minutes ago, the error test fails and
                                // this test sets Warning, unless the status is already Error or
                                // Warning.
                                if (item.StatusCode != ResourceStatusCode.Error &&
                                    item.StatusCode != ResourceStatusCode.Warning &&
                                    dlMessage.EnqueuedTimeUtc <
                                    DateTime.UtcNow.Subtract(timeSpan))
                                {
                                    item.StatusCode = ResourceStatusCode.Warning;
                                    item.LogText =
                                        $"Warning, 1st message on queue arrived at '{messageTime}'. {timeSpan.ToReadableString()} ).";
                                }
                            }
                        }
                    }
                }
                // Every queue is added, including those left with the default status.
                Resources.Add(item);
            }

            #endregion Resources
            return Resources;
        }

        /// <summary>
        /// Gets details for listmessages for specificresource
        /// </summary>
        /// <param name="settingsModel"></param>
        /// <param name="resourceName"></param>
        /// <param name="applicationName"></param>
        /// <param name="numberOfItems"></param>
        /// <param name="page"></param>
        /// <param name="culturinfo"></param>
        /// <returns></returns>
        public static ListMessagesViewModel ActionListMessages(List<ServiceBusOption> settingsModel, string resourceName,
            string applicationName, int numberOfItems, int page, string culturinfo)
        {

            // Lists the messages of one queue for a paged view. It resolves the option and time
            // limits, reads all dead-letter and active messages by peeking, grades each message by
            // its age, marks dead-letter messages as Error, then sorts by enqueue time and cuts
            // out the requested page.
            var parts = applicationName.Split('/');
            ServiceBusOption sbOption = GetServiceBusQueueOption(settingsModel, applicationName);

            // Here the name comparison passes ignoreCase false, so the override match is
            // case-sensitive, as in GetResources.
            var specificQueue =
                sbOption.SpecificQueues.FirstOrDefault(q => string.Compare(q.QueueName, resourceName, false) == 0);
            var timeLimitDefinition = (QuotaTimeLimit)sbOption;
            if (specificQueue != null)
            {
                timeLimitDefinition = specificQueue;
            }

            var queueListing = new ListMessagesViewModel
            {
                ServerName = applicationName,
                Name = resourceName,
                Sort = Order.Descending,
                WarningLimit = timeLimitDefinition.WarningLimit,
                ErrorLimit = timeLimitDefinition.ErrorLimit,
                WarningTimeSpan = timeLimitDefinition.WarningTimeSpan.ToReadableString(),
                ErrorTimeSpan = timeLimitDefinition.ErrorTimeSpan.ToReadableString()
            };

            
                // Called with the defaults, so messages are only peeked and none is removed.
                var messages = GetQueueMessagesOnQueue(sbOption, resourceName, parts[2]);

                // The total counts every message read, dead-letter ones included, before paging.
                queueListing.Pagination.TotalNumberOfItemsAvailable = messages.Count;
                queueListing.Pagination.NumberOfItems = numberOfItems;
                queueListing.Pagination.Page = page;

                var now = DateTime.UtcNow;
                foreach (QueueMessage m in messages)
                {
                    ListMessagesRowViewModel listMessagesRowViewModel = new ListMessagesRowViewModel();
                    listMessagesRowViewModel.MessageId = m.MessageId;
                    listMessagesRowViewModel.Time = SourceHelper.GetCultureDateTimeFormat(culturinfo, m.Timestamp);
                    listMessagesRowViewModel.DateTime = m.Timestamp;
                    listMessagesRowViewModel.Size = Doubles.ConvertByteSizeToString(m.Size, 1);

                    string logText;
                    // Passing null for the count makes this a per-message age check against the
                    // message's enqueue time.
                    listMessagesRowViewModel.StatusCode = EvaluateMessages(timeLimitDefinition, m.Timestamp, null, out logText,
                        "{0} the message arrival on the queue is older than the threshold of {1}",
                        "{0} the queue depth is above the threshold of {1} message(s)");
                    listMessagesRowViewModel.LogText = logText;
                    // Overtime is the time since enqueue, measured in UTC on both sides; one value
                    // of now is used so all rows share the same reference time.
                    listMessagesRowViewModel.Overtime = now.Subtract(m.Timestamp).Floor(1).ToReadableString(1);
                    // Dead-letter status replaces whatever the age check produced.
                    if (m.IsDeadLetterMessage)
                    {
                        listMessagesRowViewModel.StatusCode = ResourceStatusCode.Error;
                        listMessagesRowViewModel.LogText = "Dead letter message";
                    }
                    queueListing.Messages.Add(listMessagesRowViewModel);
                }

                // Pages are 1-based: with numberOfItems 10 and page 3 the query skips 20 and takes
                // rows 21 to 30. LINQ treats a negative skip, as for page 0, like zero.
                queueListing.Messages =
                    queueListing.Messages.OrderBy(f => f.DateTime)
                        .Skip(numberOfItems*(page - 1))
                        .Take(numberOfItems)
                        .ToList();

                // Page links are generated from the pagination values set above.
                queueListing.Pagination.GeneratePages();

                return queueListing;
        }

        /// <summary>
        /// Gets list of messages on specific queue
        /// </summary>
        /// <param name="sbOption"></param>
        /// <param name="queueName"></param>
        /// <param name="namespace"></param>
        /// <param name="identifier"></param>
        /// <param name="peek"></param>
        /// <returns></returns>
        public static List<QueueMessage> GetQueueMessagesOnQueue(ServiceBusOption sbOption, string queueName, string @namespace, string identifier=null, bool peek=true)
        {
            // Returns dead-letter messages first and then active ones, each read in batches of 25
            // until a batch yields nothing. With peek true nothing is removed. With peek false,
            // batches are received under lock, and a message whose id equals identifier is
            // completed. If the namespace's policy list is null, the method returns an empty list
            // without contacting the queue.
            var messages = new List<QueueMessage>();

            // Get servicebus Credentials
            ServiceBusManager sbManager = GetServiceBusManager(sbOption);
            List<Namespace> nameSpaces = sbManager.GetAllNamespaces();

            var policies = sbManager.GetServiceBusPolicies(@namespace);
            if (policies != null)
            {
                var policy = policies.FirstOrDefault();
                policy = sbManager.GetServiceBusPolicyKeyList(@namespace, policy);
                NamespaceManager namespaceManager = NamespaceManager.CreateFromConnectionString(policy.ConnectionStringFromPrimaryKey);
                var queueDescription = namespaceManager.GetQueue(queueName);
                // The counts are taken once before reading; each loop below starts only if its
                // count was above zero.
                var queueCount = queueDescription.MessageCount;
                var deadLetterCount = queueDescription.MessageCountDetails.DeadLetterMessageCount;

                // Peeked or received, messages are read under a lock (PeekLock), so that with peek
                // false only the one with the identifier is completed and removed.
                QueueClient queueClient = QueueClient.CreateFromConnectionString(policy.ConnectionStringFromPrimaryKey, queueName, ReceiveMode.PeekLock);
                try
                {
                #region Deadletter

                // Dead-letter messages are read through a separate receiver on the queue's
                // dead-letter path from QueueClient.FormatDeadLetterPath.
                if (deadLetterCount > 0)
                {
                    var messagingFactory = MessagingFactory.CreateFromConnectionString(policy.ConnectionStringFromPrimaryKey);
                    var messageReceiver =
                        messagingFactory.CreateMessageReceiver(
                            QueueClient.FormatDeadLetterPath(queueName));
                    try
                    {

                    while (true)
                    {
                        try
                        {
                            var messagesRead = 0;
                            IEnumerable<BrokeredMessage> deadLetterMessages;
                            if (peek)
                                deadLetterMessages = messageReceiver.PeekBatch(25);
                            else
                                deadLetterMessages = messageReceiver.ReceiveBatch(25);
                            // PopulateQueueMessages returns how many messages it saw in this
                            // batch; zero means the batch was empty and the loop ends. A match on
                            // identifier ends only its batch, so the next batch is still read.
                            if (PopulateQueueMessages(identifier, ref messages, ref messagesRead, ref deadLetterMessages, true, peek) == 0) break;
                        }
                        catch (MessagingException e)
                        {
                            // A transient MessagingException repeats the same read in the next
                            // pass of the loop; any other is rethrown after the finally blocks
                            // close the clients.
                            if (!e.IsTransient)
                            {
                                throw;
                            }
                        }
                    }
                    }
                    finally
                    {
                        // The receiver is closed before the factory that created it.
                        messageReceiver.Close();
                        messagingFactory.Close();
                    }
                }

                #endregion

                #region Incomming Queue

                if (queueCount > 0)
                {
                    while (true)
                    {
                        try
                        {
                            var messagesRead = 0;
                            // Peeking keeps every message on the queue, while ReceiveBatch takes
                            // the batch under the PeekLock mode set on the client.
                            var incomingMessages = peek ? queueClient.PeekBatch(25) : queueClient.ReceiveBatch(25);
                            // An empty batch means the read has passed the last message, and ends
                            // the loop.
                            if (incomingMessages != null && incomingMessages.Count() == 0)
                            {
                                break;
                            }
                            if (PopulateQueueMessages(identifier, ref messages, ref messagesRead, ref incomingMessages, false, peek) == 0) break;
                        }
                        catch (MessagingException e)
                        {
                            if (!e.IsTransient)
                            {
                                throw;
                            }
                        }
                    }
                }

                #endregion
                }
                finally
                {
                    // The queue client is closed even when a dead-letter read throws before the
                    // active queue is reached.
                    queueClient.Close();
                }
            }

            // When several matches of identifier occur, all of them are in the list, since
            // matching never stops the outer loops.
            return messages;
        }

        /// <summary>
        /// Gets queuemessages and populates them in list
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="queueMessages"></param>
        /// <param name="messagesRead"></param>
        /// <param name="messages"></param>
        /// <param name="isDeadLetter"></param>
        /// <param name="peek"></param>
        /// <returns></returns>
        static int PopulateQueueMessages(string identifier, ref List<QueueMessage> queueMessages, ref int messagesRead, ref IEnumerable<BrokeredMessage> messages, bool isDeadLetter, bool peek)
        {
            // Copies each brokered message into a QueueMessage, with its body read as text, and
            // appends it to the shared list. It stops the batch early at a message whose id equals
            // identifier, completing that message first when not peeking. The count it returns
            // tells the caller whether the batch held anything.
            foreach (var nextMessage in messages)
            {
                // messagesRead starts at zero for each batch, so the return value counts only this
                // batch, including a matched message.
                messagesRead++;
                var message = new QueueMessage
                {
                    IsDeadLetterMessage = isDeadLetter,
                    MessageId = nextMessage.MessageId,
                    Label = nextMessage.Label,
                    Size = nextMessage.Size,
                    Timestamp = nextMessage.EnqueuedTimeUtc
                };

                // The body is read as a stream and decoded as text by StreamReader, which defaults
                // to UTF-8; binary bodies become lossy text here.
                using (var stream = nextMessage.GetBody<Stream>())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        message.Body = reader.ReadToEnd();
                    }
                }

                queueMessages.Add(message);

                // When not peeking and the id matches, the message is completed and reading of
                // this batch stops. A failure while completing reaches the caller, which reports
                // it.
                if (!peek && identifier == message.MessageId)
                {
                    // The time to live is cut to one tick before Complete, which removes the
                    // locked message from the queue.
                    nextMessage.TimeToLive = new TimeSpan(1);
                    nextMessage.Complete();
                    break;
                }
                // In peek mode a match stops this batch without changing the message.
                if (identifier == message.MessageId)
                {
                    break;
                }
            }
            return messagesRead;
        }

        /// <summary>
        /// Gets service bus manager
        /// </summary>
        /// <param name="sbOption"></param>
        /// <returns></returns>
        private static ServiceBusManager GetServiceBusManager(ServiceBusOption sbOption)
        {
            // Signs in with the option's tenant, client id and secret and lists the subscriptions
            // visible to that login. If none has the configured SubscriptionId, subscription is
            // null and reading displayName throws NullReferenceException. Only the first resource
            // group of the option is passed on, so ResourceGroups must have at least one entry.
            AzureConnectionManager azureConnectionManager = new AzureConnectionManager(sbOption.TenantId, sbOption.ClientId, sbOption.ClientSecret);
            SubscriptionsManager subscriptionsManager = new SubscriptionsManager(ref azureConnectionManager);
            List<Subscription> subscriptions = subscriptionsManager.GetSubscriptions();
            Subscription subscription = subscriptions.FirstOrDefault(t => t.subscriptionId == sbOption.SubscriptionId);
            // Get servicebus Credentials
            ServiceBusManager sbManager = new ServiceBusManager(ref azureConnectionManager, sbOption.SubscriptionId, sbOption.ResourceGroups[0].Name, subscription.displayName);

            return sbManager;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, which marks the end of the source.
        /// </summary>
        private static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Deserializes a message body whose ContentType holds a .NET type name. The type is
        /// resolved with Type.GetType, which throws when it cannot be found; a name that is not
        /// assembly-qualified resolves only from the calling assembly or the core library. The type
        /// must be assignable to T, and the body is then read as binary XML with
        /// DataContractSerializer.
        /// </summary>
        public T GetBody<T>(BrokeredMessage brokeredMessage)
        {
            string contentType = brokeredMessage.ContentType;
            Type type = Type.GetType(contentType, true);
            if (!typeof(T).IsAssignableFrom(type))
            {
                throw new InvalidCastException($"Content type '{contentType}' is not compatible with '{typeof(T).FullName}'");
            }

            var ms = brokeredMessage.GetBody<Stream>();
            // The serializer is built for the type named in the message, not for T, so a derived
            // type is read with its full contract.
            DataContractSerializer dataContractSerializer = new DataContractSerializer(type);

            // XmlDictionaryReaderQuotas.Max lifts the reader's size limits, so large bodies are
            // read without quota errors.
            XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateBinaryReader(ms, XmlDictionaryReaderQuotas.Max);

            object objectBody = dataContractSerializer.ReadObject(xmlReader);

            // The cast cannot fail here, because the assignability check above already passed.
            T messageBody = (T)objectBody;
            return messageBody;
        }

        #endregion
    }
}
