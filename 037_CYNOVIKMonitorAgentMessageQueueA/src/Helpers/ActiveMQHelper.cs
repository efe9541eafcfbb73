/*
 * Lists the queues of an ActiveMQ broker, turns them into monitored resources and serves their
 * messages for paging and download. EnumerateQueues asks the statistics destination for every
 * queue's size over one STOMP connection. It then browses each non-empty queue on a fresh
 * connection to find its oldest message, and ConvertQueuesToResources evaluates those figures
 * against the limits. The list and download actions look up the broker option by application name
 * and browse the queue again on each call, so each request sees the queue as it is at that moment.
 * Every connection is disposed when its using block ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Helper;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Helpers;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.File;
using Order = CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Order;
using ListMessagesViewModel = CYNOVIK.MonitorAgent.MessageQueue.Base.Models.ViewModels.ListMessagesViewModel;

namespace CYNOVIK.MonitorAgent.MessageQueue.Helpers
{
    /// <summary>
    /// Reads an ActiveMQ broker over STOMP, at the host of the broker's ConnectionString: a
    /// stomp:// address is used as it is, any other (e.g. the OpenWire tcp://host:61616) on the
    /// STOMP port 61613. Queues and their depth come from the broker's statistics plug-in, the
    /// messages from a queue browser, so nothing is taken off a queue.
    /// </summary>
    public static class ActiveMQHelper
    {
        private const int StompPort = 61613;

        /// <summary>
        /// The first configured broker whose Name matches the application name, or null when none
        /// does.
        /// </summary>
        public static ActiveMQOption GetActiveMQOption(this SettingsModel settingsModel, string applicationName)
        {
            return settingsModel.ActiveMQs.FirstOrDefault(a => Strings.Compare(a.Name, applicationName, true));
        }

        private static StompConnection Connect(ActiveMQOption option)
        {
            var uri = new Uri(option.ConnectionString);
            var port = Strings.Compare(uri.Scheme, "stomp", true) ? uri.Port : StompPort;
            // Without authentication the user is null, so StompConnection sends no login or
            // passcode header.
            return option.UseAuthentication
                ? new StompConnection(uri.Host, port, option.User, option.Password)
                : new StompConnection(uri.Host, port, null, null);
        }

        /// <summary>
        /// Every queue with its depth and the time of its oldest message (DateTime.MaxValue when
        /// it is empty). The broker's own ActiveMQ.* queues are left out.
        /// </summary>
        public static List<ActiveMQDetail> EnumerateQueues(this ActiveMQOption option)
        {
            var queues = new List<ActiveMQDetail>();
            using (var connection = Connect(option))
            {
                // Replies from the statistics plug-in go to this temporary queue, and the
                // jms-map-json transformation delivers each map message as JSON text.
                var replyTo = "/temp-queue/statistics";
                connection.Send("SUBSCRIBE", new Dictionary<string, string> { { "destination", replyTo }, { "id", "statistics" }, { "transformation", "jms-map-json" }, { "receipt", "subscribed" } });
                // Consumes the receipt of the SUBSCRIBE, so the request below is sent only once
                // the subscription exists and no reply can arrive before it.
                connection.ReadFrame();
                // The > wildcard asks for the statistics of every destination, topics included;
                // the loop below filters them.
                connection.Send("SEND", new Dictionary<string, string> { { "destination", "/queue/ActiveMQ.Statistics.Destination.>" }, { "reply-to", replyTo }, { "receipt", "sent" } });

                // The broker answers one message per destination; the receipt may come before or
                // after them, so the replies are read until none comes within a second.
                connection.SetReceiveTimeout(1000);
                while (connection.TryReadFrame(out var frame))
                {
                    if (frame.Command != "MESSAGE") continue;

                    // Each map entry is either a string array holding a key and its string value,
                    // or a key in "string" with the value in the entry's last property, taken as
                    // whatever JSON value it holds. The result maps statistic names to their
                    // values.
                    var values = JObject.Parse(frame.BodyText)["map"]["entry"]
                        .ToDictionary(e => e["string"] is JArray pair ? (string)pair[0] : (string)e["string"],
                                      e => e["string"] is JArray pair ? (object)(string)pair[1] : ((JProperty)e.Last).Value.ToObject<object>());
                    var destinationName = (string)values["destinationName"];
                    if (!destinationName.StartsWith("queue://")) continue;

                    var name = destinationName.Substring("queue://".Length);
                    if (name.StartsWith("ActiveMQ.")) continue;

                    // MinTimestamp starts at MaxValue and is lowered below only for queues whose
                    // browse returns messages.
                    queues.Add(new ActiveMQDetail
                    {
                        Name = name,
                        DestinationName = destinationName,
                        QueueDepth = Convert.ToInt32(values["size"]),
                        MinTimestamp = DateTime.MaxValue
                    });
                }
            }

            // Browsing runs after the statistics connection is closed, on one connection per
            // non-empty queue; empty queues keep MaxValue.
            foreach (var queue in queues.Where(q => q.QueueDepth > 0))
            {
                var messages = BrowseMessages(option, queue.Name);
                if (messages.Count > 0)
                {
                    // A queue drained between the statistics read and the browse returns no
                    // messages and keeps MaxValue.
                    queue.MinTimestamp = messages.Min(m => m.Timestamp);
                }
            }

            // Sorted by name, so the resources come out in a stable order.
            return queues.OrderBy(q => q.Name).ToList();
        }

        /// <summary>
        /// Reads a queue without consuming it. The browser subscription delivers copies of the
        /// messages, then a MESSAGE frame with the header browser:end, and each read waits up to
        /// the connection's default 10-second timeout.
        /// </summary>
        private static List<QueueMessage> BrowseMessages(ActiveMQOption option, string queueName)
        {
            var messages = new List<QueueMessage>();
            using (var connection = Connect(option))
            {
                connection.Send("SUBSCRIBE", new Dictionary<string, string> { { "destination", "/queue/" + queueName }, { "id", "browser" }, { "browser", "true" } });
                while (true)
                {
                    var frame = connection.ReadFrame();
                    if (frame.Command != "MESSAGE") continue;
                    // The end marker carries no message, so it ends the loop before anything is
                    // added.
                    if (frame.Header("browser") == "end") break;

                    // The timestamp header holds Unix milliseconds, turned into UTC; Size is the
                    // body's byte count, not its character count.
                    messages.Add(new QueueMessage
                    {
                        MessageId = frame.Header("message-id"),
                        Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(frame.Header("timestamp"))).UtcDateTime,
                        Size = frame.Body.Length,
                        Body = frame.BodyText
                    });
                }
            }

            return messages;
        }

        /// <summary>
        /// One resource per queue, checked against its SpecificQueues entry or the broker's limits.
        /// </summary>
        public static List<Resource> ConvertQueuesToResources(this ActiveMQOption option, List<ActiveMQDetail> queues, int applicationId)
        {
            var resources = new List<Resource>();
            foreach (var queue in queues)
            {
                // The name is matched case-sensitively. A queue without an entry, or a null
                // SpecificQueues, falls back to the broker's own limits, since the option itself
                // is a TimeLimit.
                var specificQueue = option.SpecificQueues?.FirstOrDefault(q => string.Compare(q.Name, queue.Name, false) == 0);
                TimeLimit limit = (TimeLimit)specificQueue ?? option;

                // The first format text reports the age of the oldest message and the second the
                // depth; an empty queue passes MaxValue as its time.
                var status = QueueEvaluationHelper.EvaluateMessages(limit, queue.MinTimestamp, queue.QueueDepth, out string logText,
                    "{0} the 1st message arrival on the queue is older than the threshold of {1}",
                    "{0} the queue depth is above the threshold of {1} message(s)");

                // When the evaluation gives no text, the depth is reported instead; for example, a
                // depth of 3 gives "3 message(s) on the queue".
                resources.Add(new Resource
                {
                    ApplicationId = applicationId,
                    CategoryId = MessageQueueCategories.ActiveMqQueue,
                    Name = queue.Name,
                    Description = specificQueue?.Description,
                    StatusCode = status,
                    LogText = string.IsNullOrEmpty(logText) ? $"{queue.QueueDepth} message(s) on the queue" : logText
                });
            }

            return resources;
        }

        /// <summary>
        /// Pages the messages of one queue, oldest first, with the same limits
        /// ConvertQueuesToResources applies to that queue.
        /// </summary>
        public static ListMessagesViewModel ActionListMessages(SettingsModel settingsModel, string resourceName, string applicationName, int numberOfItems, int page)
        {
            var option = settingsModel.GetActiveMQOption(applicationName);
            var specificQueue = option.SpecificQueues?.FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);
            TimeLimit limit = (TimeLimit)specificQueue ?? option;

            var viewModel = new ListMessagesViewModel
            {
                ServerName = applicationName,
                Name = resourceName,
                Sort = Order.Ascending,
                WarningLimit = limit.WarningLimit,
                ErrorLimit = limit.ErrorLimit,
                WarningTimeSpan = limit.WarningTimeSpan.ToString(),
                ErrorTimeSpan = limit.ErrorTimeSpan.ToString()
            };

            // The whole queue is browsed on every call and paged in memory, so the total counts
            // every message.
            var messages = BrowseMessages(option, resourceName);
            viewModel.Pagination.TotalNumberOfItemsAvailable = messages.Count;
            viewModel.Pagination.NumberOfItems = numberOfItems;
            viewModel.Pagination.Page = page;

            // One moment is taken for all rows, so every Overtime is measured from the same now.
            var now = DateTime.UtcNow;
            // Page is 1-based: 20 items on page 3 skips 40 and takes messages 41 to 60. Each row
            // is evaluated by its own timestamp but against the depth of the whole queue.
            viewModel.Messages = messages
                .OrderBy(m => m.Timestamp)
                .Skip(numberOfItems * (page - 1))
                .Take(numberOfItems)
                .Select(m => new ListMessagesRowViewModel
                {
                    MessageId = m.MessageId,
                    Time = SourceHelper.GetFormattedFileTime(settingsModel, m.Timestamp.ToLocalTime()),
                    DateTime = m.Timestamp,
                    Overtime = SourceHelper.TimeSpanToReadableString(now - m.Timestamp),
                    Size = SourceHelper.ConvertBytesToHigher(m.Size),
                    StatusCode = QueueEvaluationHelper.EvaluateMessages(limit, m.Timestamp, messages.Count, out string logText,
                        "{0} the message arrival on the queue is older than the threshold of {1}",
                        "{0} the queue depth is above the threshold of {1} message(s)"),
                    LogText = logText
                })
                .ToList();

            viewModel.Pagination.GeneratePages();
            return viewModel;
        }

        /// <summary>
        /// One message's body, gzipped, named after its id.
        /// </summary>
        public static Transfer ActionGetFile(SettingsModel settingsModel, string resourceName, string applicationName, string identifier)
        {
            // The whole queue is browsed to find the message, and First throws when no message has
            // that id, for example one consumed since the list was shown.
            var message = BrowseMessages(settingsModel.GetActiveMQOption(applicationName), resourceName).First(m => m.MessageId == identifier);

            var name = message.MessageId;
            // The message id becomes the file name, with characters not allowed there replaced; on
            // Windows ID:host-1:1 becomes ID_host-1_1.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            // The body text is stored as its UTF-8 bytes.
            return GZip(name, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(message.Body)));
        }

        /// <summary>
        /// Every message's body in one zip (gzipped), an entry per message.
        /// </summary>
        public static Transfer ActionGetAllFilesAsZip(SettingsModel settingsModel, string resourceName, string applicationName, string identifier)
        {
            var messages = BrowseMessages(settingsModel.GetActiveMQOption(applicationName), resourceName);
            // ToDictionary keys the entries by message id, so the ids must be distinct; each body
            // is packed as UTF-8 bytes.
            var files = messages.ToDictionary(m => m.MessageId, m => System.Text.Encoding.UTF8.GetBytes(m.Body));

            // The zip gets a new random name and is then gzipped like a single message.
            return GZip(Guid.NewGuid() + ".zip", MSMQHelper.MessagePackageStream(files));
        }

        /// <summary>
        /// Compresses content into a gzip Transfer and disposes content.
        /// </summary>
        private static Transfer GZip(string name, Stream content)
        {
            using (var output = new MemoryStream())
            {
                using (var zip = new GZipStream(output, CompressionMode.Compress))
                using (content)
                {
                    MSMQHelper.CopyTo(content, zip);
                }

                // GZipStream writes its last block only when disposed, so the bytes are taken
                // after its using block; ToArray still works on the MemoryStream it closed.
                var bytes = output.ToArray();
                return new Transfer { Name = name, ContentType = "application/octet-stream", Format = FileFormat.Gz, Size = bytes.Length, Content = bytes };
            }
        }
    }
}
