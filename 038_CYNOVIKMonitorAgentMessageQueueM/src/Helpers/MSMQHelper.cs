/*
 * Monitors and administers MSMQ queues for a monitoring agent. EnumerateQueues opens private,
 * public and system queues and records each one's oldest arrival time, depth and size limits in
 * MsmqDetail objects. ConvertQueuesToResources turns those records into Resource statuses, using
 * per-queue or server-wide thresholds plus optional WMI byte counts. The Action methods serve one
 * queue on demand: property details, a paged message list, one body as gzip or all bodies as a
 * gzip-wrapped zip, posting, deleting and purging. GetQueuePath maps display names such as
 * "Dead-letter" to direct format names, so listing, deleting and purging address the same system
 * queue.
 */
using VALRITO.Libraries.Common.Generic;
//TMPusing VALRITO.Libraries.Common.Mustache;
using VALRITO.Models.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.File;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Helper;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.ViewModels;
using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.MessageFormatters;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.MessageFormatters.ByteArrayMessageFormatter;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Actions;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Settings;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Messaging;
using System.Text;
using ZipLibrary = ICSharpCode.SharpZipLib;

using SourceHelper = CYNOVIK.MonitorAgent.MessageQueue.Base.Helper.SourceHelper;
using ListMessagesRowViewModel = CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels.ListMessagesRowViewModel;
namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Helpers
{
    /// <summary>
    /// Holds only static members and inherits QueueEvaluationHelper, whose EvaluateMessages gives a
    /// status code and log text from a limit, an arrival time and a queue depth.
    /// </summary>
    public class MSMQHelper : QueueEvaluationHelper
    {
        #region Public Methods

        /// <summary>
        /// Records failures that the enumeration and WMI code catches and does not rethrow, so a
        /// maintainer finds them only in this log.
        /// </summary>
        static ILog log = LogManager.GetLogger("MSMQHelper");

        /// <summary>
        /// Maps a formatter name to a new formatter instance. Only the Json and None formatters
        /// receive the encoding, resolved by GetEncoding. An unknown name, including null, reaches
        /// the default branch and gives a NoneMessageFormatter with a null encoding instead of
        /// throwing.
        /// </summary>
        public static IMessageFormatter GetMessageFormatter(string messageFormatName, string encoding)
        {
            switch (messageFormatName)
            {
                case "ActiveXMessageFormatter":
                    return new ActiveXMessageFormatter();

                case "BinaryMessageFormatter":
                    return new BinaryMessageFormatter();

                case "ByteArrayUtf8MessageFormatter":
                    return new ByteArrayUtf8MessageFormatter();

                case "JsonMessageFormatter":
                    return new JsonMessageFormatter(GetEncoding(encoding));

                case "XmlMessageFormatter":
                    // The target type list holds only string, so XML bodies are deserialized as
                    // text.
                    return new XmlMessageFormatter(new Type[] { typeof(string) });

                case "NoneMessageFormatter":
                    return new NoneMessageFormatter(GetEncoding(encoding));

                default:
                    return new NoneMessageFormatter(null);
            }
        }

        public static void Purge(string hostName, string queueName)
        {
            // The path is built as ListMessages builds it, so the system queues' display names
            // ("Dead-letter", ...) address those queues by direct format name.
            var msmqQueue = new System.Messaging.MessageQueue(GetQueuePath(hostName, queueName).QueuePath);
            // Deletes every message in the queue at once. Errors are not caught here and reach the
            // caller.
            msmqQueue.Purge();
        }

        /// <summary>
        /// Reads MSMQ machine settings from the registry of the host named by ConnectionString,
        /// through the WMI StdRegProv class in root\cimv2. The scope must be connected before the
        /// ManagementClass is built on it. Each value goes through GetRegistryKey, where the type
        /// of the default picks a DWORD or a string read, so the casts below match the type of
        /// their defaults.
        /// </summary>
        public static MsmqProperties GetMsmqProperties(MsmqOption option)
        {
            var connect = new ConnectionOptions();
            // For ConnectionString "srv01" the scope path is \\srv01\root\cimv2. ReplaceLocalhost
            // is not applied here, so "localhost" is passed to WMI unchanged.
            var scope = new ManagementScope($"\\\\{option.ConnectionString}\\root\\cimv2", connect);
            scope.Connect();
            var baseReg = $@"SOFTWARE\Microsoft\MSMQ\Parameters";
            var registry = new ManagementClass(scope, new ManagementPath("StdRegProv"), null);
            var msmqProperties = new MsmqProperties
            {
                machineQuota = (int)GetRegistryKey(registry, baseReg + "\\MachineCache", "MachineQuota", -1),
                machineJournalQuota = (int)GetRegistryKey(registry, baseReg + "\\MachineCache", "MachineJournalQuota", -1),
                storeJournalPath = (string)GetRegistryKey(registry, baseReg, "StoreJournalPath", null),
                storeLogPath = (string)GetRegistryKey(registry, baseReg, "StoreLogPath", null),
                storeXactLogPath = (string)GetRegistryKey(registry, baseReg, "StoreXactLogPath", null),
                allowNonauthenticatedRpc = ((int)GetRegistryKey(registry, baseReg + "\\security", "AllowNonauthenticatedRpc", 0) == 0 ? 0 : 1) != 0,
                denyOldRemoteRead = ((int)GetRegistryKey(registry, baseReg + "\\security", "DenyOldRemoteRead", 0) == 0 ? 0 : 1) != 0,
                hardened_MSMQ = ((int)GetRegistryKey(registry, baseReg, "Hardened_MSMQ", 0) == 0 ? 0 : 1) != 0,
                mQS_DepClients = ((int)GetRegistryKey(registry, baseReg + "\\MachineCache", "MQS_DepClients", -1) == 0 ? 0 : 1) != 0,
            };

            return msmqProperties;
        }

        /// <summary>
        /// Calls GetDWORDValue for an int default and GetStringValue for a null or string default.
        /// Any other default type leaves the method name empty, and the default is returned without
        /// a WMI call. The returned object is an int or a string, matching the casts made by
        /// GetMsmqProperties.
        /// </summary>
        public static object GetRegistryKey(ManagementClass registry, string keyPath, string valueName, object defaultValue)
        {
            var method = defaultValue == null ? string.Format("GetStringValue") : (defaultValue.GetType() == typeof(int) ?
                string.Format("GetDWORDValue") : (defaultValue.GetType() == typeof(string) ? string.Format("GetStringValue") : string.Format("")));

            if (!string.IsNullOrEmpty(method))
            {
                // Gets the input parameter object from the WMI method signature, then fills the
                // hive, the key path and the value name before invoking it.
                var parameters = registry.GetMethodParameters(method);
                parameters["hDefKey"] = 0x80000002; //HKEY_LOCAL_MACHINE 
                parameters["sSubKeyName"] = keyPath;
                parameters["sValueName"] = valueName;
                var invokation = registry.InvokeMethod(method, parameters, null);
                // Scans the output properties and returns on the first uValue or sValue found. A
                // DWORD is converted to int so that callers can unbox it with an (int) cast.
                foreach (PropertyData item in invokation.Properties)
                {
                    if (item.Name == "uValue")
                    {
                        return Convert.ToInt32(invokation.Properties["uValue"].Value);
                    }
                    else if (item.Name == "sValue")
                    {
                        return invokation.Properties["sValue"].Value;
                    }
                }
            }
            // Reached when no method name was chosen, or when the output holds neither uValue nor
            // sValue.
            return defaultValue;
        }

        /// <summary>
        /// Builds one Item whose Data has a heading label and a list of label/value pairs taken
        /// from GetMsmqProperties. It runs only for the "MSMQ" category, and every other category,
        /// as matched by Strings.Compare, ends in an exception instead of an empty list.
        /// </summary>
        public static List<Item> Details(MsmqOption msmqOption, string applicationName, string resourceName, string categoryName, string cultureInfo)
        {
            var details = new List<Item>();
            // The registry is read only on this branch, so a wrong category never triggers a WMI
            // connection.
            if (Strings.Compare(categoryName, "MSMQ", true))
            {
                var msmqQueue = GetMsmqProperties(msmqOption);

                List<object> data = new List<object>();
                data.Add(new
                {
                    Label = "Limit message storage to (KB)",
                    Value = msmqQueue.machineQuota
                });
                data.Add(new
                {
                    Label = "Limit journal storage to (KB)",
                    Value = msmqQueue.machineJournalQuota
                });
                data.Add(new
                {
                    Label = "Message files folder",
                    Value = msmqQueue.storeJournalPath
                });
                data.Add(new
                {
                    Label = "Message logger folder",
                    Value = msmqQueue.storeLogPath
                });
                data.Add(new
                {
                    Label = "Transaction logger folder",
                    Value = msmqQueue.storeXactLogPath
                });
                data.Add(new
                {
                    Label = "Enable hardened MSMQ mode",
                    Value = msmqQueue.hardened_MSMQ
                });
                data.Add(new
                {
                    Label = "Enable secured remote receiving",
                    Value = msmqQueue.denyOldRemoteRead
                });
                // The label states the opposite of the registry flag, so the value is negated. A
                // registry value of 1 shows as false here.
                data.Add(new
                {
                    Label = "Disable un-authenticated RPC calls",
                    Value = !msmqQueue.allowNonauthenticatedRpc
                });
                // Negated for the same reason. Note that when GetRegistryKey returns its -1
                // default, mQS_DepClients is true, so this row shows false.
                data.Add(new
                {
                    Label = "Disable dependent client support",
                    Value = !msmqQueue.mQS_DepClients
                });
                // Wraps the rows under a heading that names the application. The result always
                // holds exactly one Item on this branch.
                var details1 = new
                {
                    Label = $"Message Queuing Properties for {applicationName}",
                    Value = data
                };
                details.Add(new Item { Data = details1 });
                return details;
            }else
                throw new System.Exception($"Policy '{applicationName}' could not be found for name space");
        }

        /// <summary>
        /// Describes one private or public queue. Any other category returns an empty list rather
        /// than throwing. Each property read below goes to the queue named by ConnectionString and
        /// queueName, so a missing queue or missing rights surfaces as an exception from the first
        /// read that fails.
        /// </summary>
        public static List<Item> ActionQueueDetails(MsmqOption msmqOption, string applicationName, string queueName, string categoryName, string cultureInfo)
        {
            var details = new List<Item>();

            if (Strings.Compare(categoryName, "MSMQ Private Queue", true)
                || Strings.Compare(categoryName, "MSMQ Public Queue", true))
            {
                // Opens the queue from the raw server and queue name, with "localhost" turned into
                // "." first. GetQueuePath is not used for this open, so a display name such as
                // "Dead-letter" is not mapped here.
                var msmqQueue = new System.Messaging.MessageQueue($"{ReplaceLocalhost(msmqOption.ConnectionString)}\\{queueName}");
                msmqQueue.MessageReadPropertyFilter = new MessagePropertyFilter
                {
                    AdministrationQueue = false,
                    ArrivedTime = true,
                    CorrelationId = false,
                    Priority = false,
                    ResponseQueue = false,
                    SentTime = false,
                    Body = false,
                    Label = true,
                    Id = true,
                    SourceMachine = true,
                    UseEncryption = true,
                    UseAuthentication = true,
                    UseJournalQueue = true,
                };

                List<object> data = new List<object>();

                data.Add(new
                {
                    Label = "Created",
                    Value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, msmqQueue.CreateTime)
                });
                data.Add(new
                {
                    Label = "Last Modified",
                    Value = SourceHelper.GetCultureDateTimeFormat(cultureInfo, msmqQueue.LastModifyTime)
                });
                data.Add(new
                {
                    Label = "Label",
                    Value = msmqQueue.Label
                });
                data.Add(new
                {
                    Label = "Type Id",
                    Value = msmqQueue.Id
                });
                data.Add(new
                {
                    Label = "Access Mode",
                    Value = msmqQueue.AccessMode
                });
                data.Add(new
                {
                    Label = "Base Priority",
                    Value = msmqQueue.BasePriority
                });
                data.Add(new
                {
                    Label = "Can Read",
                    Value = msmqQueue.CanRead
                });
                data.Add(new
                {
                    Label = "Can Write",
                    Value = msmqQueue.CanWrite
                });
                data.Add(new
                {
                    Label = "Category",
                    Value = msmqQueue.Category
                });
                data.Add(new
                {
                    Label = "Current Formatter",
                    Value = msmqQueue.Formatter?.GetType().Name
                });
                data.Add(new
                {
                    Label = "Multicast Address",
                    Value = msmqQueue.MulticastAddress
                });
                data.Add(new
                {
                    Label = "Site",
                    Value = msmqQueue.Site
                });

                // Groups the Authenticate flag as Value with the EncryptionRequired setting,
                // turned into text, as Name.
                var authentication = new
                {
                    Value = msmqQueue.Authenticate,
                    Name = msmqQueue.EncryptionRequired.ToString()
                };

                var details1 = new
                {
                    Name = msmqQueue.QueueName,
                    MsmqDepth = MessageQueueDepth(msmqQueue),
                    MsmqFormatName = msmqQueue.FormatName,
                    Server = msmqOption.Description,
                    MsmqMachineName = msmqQueue.MachineName == "." ? $"{msmqQueue.MachineName} ({msmqOption.ConnectionString})" : msmqQueue.MachineName,
                    MsmqPath = GetQueuePath(msmqOption.ConnectionString, queueName),
                    MsmqIsTransactional = msmqQueue.Transactional,
                    MsmqUseJournalQueue = msmqQueue.UseJournalQueue,
                    MaximumJournalSize = msmqQueue.MaximumJournalSize.Equals(0xffffffff) ? "" : msmqQueue.MaximumJournalSize.ToString(),
                    MaximumQueueSize = msmqQueue.MaximumQueueSize.Equals(0xffffffff) ? "" : msmqQueue.MaximumQueueSize.ToString(),
                    HasQuotaProperty = !string.IsNullOrWhiteSpace(msmqQueue.MaximumQueueSize.Equals(0xffffffff) ? "" : msmqQueue.MaximumQueueSize.ToString()),
                    MsmqAdditionalProperties = data,
                    msmqAuthentication = authentication
                };

                details.Add(new Item { Data = details1 });
            }
            return details;
        }

        /// <summary>
        /// Builds one page of the message list for a queue. The whole queue is read into memory,
        /// each row gets a status, and the rows are then sorted and cut to the requested page. The
        /// thresholds come from the SpecificQueues entry whose name matches resourceName exactly
        /// and case-sensitively, and otherwise from the server-wide options.
        /// </summary>
        public static ListMessagesViewModel ActionListMessages(MsmqOption msmqOption, string cultureInfo, string resourceName, string applicationName, int numberOfItems, int page)
        {
            var specificQueue = msmqOption.SpecificQueues
                .FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);

            // The server-wide options act as the limit unless a SpecificQueues entry overrides
            // them below.
            QuotaTimeLimit limit = msmqOption;

            if (specificQueue != null)
            {
                limit = specificQueue;
            }

            // IsTransactional and IsSystemQueue are only placeholders here. The values read from
            // the queue overwrite them right after the messages are loaded.
            var viewModel = new ListMessagesViewModel
            {
                ServerName = applicationName,
                Name = resourceName,
                Sort = Order.Descending,
                WarningLimit = limit.WarningLimit,
                ErrorLimit = limit.ErrorLimit,
                WarningTimeSpan = limit.WarningTimeSpan.ToReadableString(),
                ErrorTimeSpan = limit.ErrorTimeSpan.ToReadableString(),
                IsTransactional = true,
                IsSystemQueue = false
            };


            var messages = GetQueueMessagesInformation(msmqOption, resourceName, out bool isTransactional, out bool isSystemQueue);
            viewModel.IsTransactional = isTransactional;
            viewModel.IsSystemQueue = isSystemQueue;

            // The total is the count before paging, so the pagination shows the full queue size.
            viewModel.Pagination.TotalNumberOfItemsAvailable = messages.Count;
            viewModel.Pagination.NumberOfItems = numberOfItems;
            viewModel.Pagination.Page = page;

            // One timestamp is taken for all rows, so every row's age is measured from the same
            // instant.
            var now = DateTime.Now;

            foreach (var m in messages)
            {
                viewModel.Messages.Add(new ListMessagesRowViewModel
                {
                    MessageId = m.MessageId,
                    Label = m.Label,
                    Time = SourceHelper.GetCultureDateTimeFormat(cultureInfo, m.Timestamp),
                    Overtime = TimeSpans.Floor(now.Subtract(m.Timestamp), 1).ToReadableString(1),
                    DateTime = m.Timestamp,
                    Size = Doubles.ConvertByteSizeToString(m.Size, 1),
                    StatusCode = QueueEvaluationHelper.EvaluateMessages(limit, m.Timestamp.ToUniversalTime(), messages.Count, out string logText, "{0} the message arrival on the queue is older than the threshold of {1}", "{0} the queue depth is above the threshold of {1} message(s)"),
                    LogText = logText
                });
            }

            // Pages are 1-based. With numberOfItems 20 and page 3, the skip is 40 and rows 41 to
            // 60 are kept. A page of 0 or less gives a negative skip, which LINQ's Skip treats as
            // skipping nothing.
            var skip = numberOfItems * (page - 1);
            // Rows are ordered by arrival time, oldest first, before the page is cut, so paging
            // always follows arrival order.
            viewModel.Messages = viewModel.Messages
                .OrderBy(f => f.DateTime)
                .Skip(skip)
                .Take(numberOfItems)
                .ToList();

            viewModel.Pagination.GeneratePages();
            return viewModel;
        }

        /// <summary>
        /// Maps the three exact display names "Journal", "Dead-letter" and "Transactional
        /// dead-letter" to direct format names of the system queues, and sets the system flag. Only
        /// the transactional dead-letter queue is marked transactional. Any other name, including a
        /// differently cased display name, becomes server\queueName; for example "localhost" and
        /// "private$\orders" give ".\private$\orders".
        /// </summary>
        private static MSMQQueue GetQueuePath(string serverName, string queueName)
        {
            serverName = ReplaceLocalhost(serverName);
            var result = new MSMQQueue
            {
                IsTransactional = false,
                IsSystemQueue = false
            };
            if (queueName == "Journal")
            {
                result.QueuePath = GetQueuePathSystem(serverName, "SYSTEM$;JOURNAL");
                result.IsSystemQueue = true;
            }
            else if (queueName == "Dead-letter")
            {
                result.QueuePath = GetQueuePathSystem(serverName, "SYSTEM$;DEADLETTER");
                result.IsSystemQueue = true;
            }
            else if (queueName == "Transactional dead-letter")
            {
                result.QueuePath = GetQueuePathSystem(serverName, "SYSTEM$;DEADXACT");
                result.IsTransactional = true;
                result.IsSystemQueue = true;
            }
            else
            {
                result.QueuePath = $"{serverName}\\{queueName}";
            }
            return result;
        }

        /// <summary>
        /// Reads the id, arrival time, label and body size of every message in the queue through
        /// GetQueuePath, so display names of the system queues work too. The two out flags tell the
        /// caller how later deletes must be made.
        /// </summary>
        private static List<QueueMessage> GetQueueMessagesInformation(MsmqOption msmqOption, string uniqueName, out bool isTransactional, out bool isSystemQueue)
        {

            var queueull = GetQueuePath(msmqOption.ConnectionString, uniqueName);

            var list = new List<QueueMessage>();
            // Body is included in the filter because the size of each message is taken from the
            // length of its BodyStream.
            var queue = new System.Messaging.MessageQueue(queueull.QueuePath)
            {
                MessageReadPropertyFilter = new MessagePropertyFilter
                {
                    AdministrationQueue = false,
                    ArrivedTime = true,
                    CorrelationId = false,
                    Priority = false,
                    ResponseQueue = false,
                    SentTime = false,
                    Body = true,
                    Label = true,
                    Id = true
                }
            };

            // For system queues the transactional flag comes from the GetQueuePath table; for
            // other queues it is read from the queue itself.
            if (queueull.IsSystemQueue)
            {
                isTransactional = queueull.IsTransactional;
            }
            else
            {
                isTransactional = queue.Transactional;
            }
            isSystemQueue = queueull.IsSystemQueue;

            // The enumerator peeks at messages and does not remove them, so listing leaves the
            // queue unchanged.
            MessageEnumerator messageEnumerator = queue.GetMessageEnumerator2();

            while (messageEnumerator.MoveNext())
            {
                var message = messageEnumerator.Current;
                list.Add(new QueueMessage
                {
                    MessageId = message.Id,
                    Timestamp = message.ArrivedTime,
                    Size = message.BodyStream.Length,
                    Label = message.Label
                });
            }

            return list;
        }

        /// <summary>
        /// Returns one message body as a gzip download, named after the message id. The identifier
        /// is passed on as the message id, so GetQueueMessagesData yields at most one entry.
        /// </summary>
        public static Transfer ActionGetFile(MsmqOption msmqOption, string resourceName, string applicationName, string identifier, string encoding, string formatterName)
        {
            var filter = new MessagePropertyFilter
            {
                AdministrationQueue = false,
                ArrivedTime = false,
                CorrelationId = false,
                Priority = false,
                ResponseQueue = false,
                SentTime = false,
                Body = true,
                Label = false,
                Id = true,
            };

            var result = GetQueueMessagesData(msmqOption, filter, resourceName, encoding, formatterName, identifier);

            Transfer fileTranser = new Transfer();
            fileTranser.ContentType = "application/octet-stream";
            fileTranser.Format = FileFormat.Gz;
            // First throws InvalidOperationException when no message has that id. Characters that
            // are invalid in file names are replaced with '_', so the backslash in an MSMQ id
            // becomes '_'. No extension is added.
            var outputName = result.First().Key;
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                outputName = outputName.Replace(c, '_');
            }
            fileTranser.Name = outputName;

            using (var tarStream = new MemoryStream())
            {
                byte[] content;
                // The gzip stream must be disposed before ToArray, or its final block and footer
                // are missing from the output. Disposing it also closes tarStream, but
                // MemoryStream.ToArray still works on a closed stream.
                using (var zip = new GZipStream(tarStream, CompressionMode.Compress))
                {
                    using (MemoryStream zipStream = new MemoryStream(result.First().Value))
                    {
                        try
                        {
                            CopyTo(zipStream, zip);
                        }
                        finally
                        {
                            zipStream.Close();
                        }
                    }
                }
                content = tarStream.ToArray();
                fileTranser.Size = content.Length;
                fileTranser.Content = content;
            }
            return fileTranser;
        }

        /// <summary>
        /// Sends text to a queue on another host by direct TCP format name. The message bytes are
        /// decoded as UTF-8 into a string, and SendMSMQMessage then handles that string according
        /// to the chosen formatter and encoding.
        /// </summary>
        public static void ActionPostMessage(MSMQPostMessage msmqPostMessage)
        {
            // The server and queue names are trimmed before use. For example, server " srv01 " and
            // queue "private$\in" give "FormatName:Direct=TCP:srv01\private$\in".
            var fullQueueName = $"FormatName:Direct=TCP:{msmqPostMessage.Server.Trim()}\\{msmqPostMessage.QueueName.Trim()}";

            // Both branches use a 60-second timeout at Serializable isolation.
            var timeout = new TimeSpan(0, 0, 60);
            var transationOptions = new System.Transactions.TransactionOptions()
            {
                IsolationLevel = System.Transactions.IsolationLevel.Serializable,
                Timeout = timeout
            };
            // Required creates an ambient transaction or joins the caller's one. The Automatic
            // send in SendMSMQMessage enlists in it, so the message is committed only when
            // Complete runs before the scope is disposed, and an exception rolls the send back.
            if (msmqPostMessage.IsTransactional)
            {
                using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required,
                         transationOptions, System.Transactions.EnterpriseServicesInteropOption.Full))
                {
                    SendMSMQMessage(fullQueueName, Encoding.UTF8.GetString(msmqPostMessage.Message, 0,
                        msmqPostMessage.Message.Length), msmqPostMessage.Label, msmqPostMessage.IsTransactional,
                        MSMQHelper.GetMessageFormatter(msmqPostMessage.FormatterName, msmqPostMessage.Encoding),
                        msmqPostMessage.Encoding);

                    scope.Complete();
                }
            }
            else
            {
                // Suppress runs the non-transactional send outside any ambient transaction the
                // caller may hold, so the message is sent at once and never rolled back with that
                // transaction.
                using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress,
                    transationOptions, System.Transactions.EnterpriseServicesInteropOption.Full))
                {
                    SendMSMQMessage(fullQueueName, Encoding.UTF8.GetString(msmqPostMessage.Message, 0,
                         msmqPostMessage.Message.Length), msmqPostMessage.Label, msmqPostMessage.IsTransactional,
                         MSMQHelper.GetMessageFormatter(msmqPostMessage.FormatterName, msmqPostMessage.Encoding),
                         msmqPostMessage.Encoding);

                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Sends one message with the given formatter and optional label. Any failure is rethrown
        /// as a new Exception whose text lists the queue, body, label, transaction flag and
        /// formatter type, with the original error kept as the inner exception.
        /// </summary>
        private static void SendMSMQMessage(string fullQueueName, string messageBody, string messageLabel, bool isTransactional, IMessageFormatter messageFormatter, string encoding)
        {
            try
            {
                var messageQueue = new System.Messaging.MessageQueue
                {
                    Path = fullQueueName
                };
                var message = new System.Messaging.Message
                {
                    Formatter = messageFormatter
                };
                // Automatic takes part in the ambient transaction opened by ActionPostMessage;
                // None sends without a transaction.
                var transactionType = isTransactional ? MessageQueueTransactionType.Automatic : MessageQueueTransactionType.None;
                // These two formatters are built with the chosen encoding themselves, so the text
                // is passed unchanged. The other formatters receive the text round-tripped through
                // the chosen encoding.
                if (messageFormatter.GetType() == typeof(NoneMessageFormatter) || messageFormatter.GetType() == typeof(JsonMessageFormatter))
                {
                    message.Body = messageBody;
                }
                else
                {
                    var bodyEncoding = GetEncoding(encoding);
                    // Round-tripping the text through the chosen encoding drops characters that
                    // encoding cannot hold. With "ASCII", for example, "é" becomes '?' before it
                    // is sent.
                    message.Body = bodyEncoding.GetString(bodyEncoding.GetBytes(messageBody));
                }
                // Uses the Send overload without a label when the label is null, so no label is
                // set in that case.
                if (messageLabel == null)
                {
                    messageQueue.Send(message, transactionType);
                }
                else
                {
                    messageQueue.Send(message, messageLabel, transactionType);
                }
            }
            catch (Exception ex)
            {
                // The message body is copied into the exception text, so a large body gives an
                // equally large error message.
                throw new Exception("Error in MSMQHandler.SendMSMQMessage. "
                    + "FullQueueName: " + fullQueueName
                    + " MessageBody: " + messageBody
                    + " MessageLabel: " + messageLabel
                    + " IsTransactional: " + isTransactional
                    + " MessageFormatter: " + messageFormatter.GetType().ToString(), ex);
            }
        }

        /// <summary>
        /// Unknown or null names fall back to UTF-8.
        /// </summary>
        private static Encoding GetEncoding(string encoding)
        {
            // Names are matched exactly, including case. "UTF-16" gives UTF-16, but "utf-16" falls
            // to the default and gives UTF-8.
            switch (encoding)
            {
                case "ISO-8859-1":
                    return Encoding.GetEncoding("ISO-8859-1");
                case "Windows-1252":
                    return Encoding.GetEncoding("1252");
                case "EBCDIC (IBM037)":
                    return Encoding.GetEncoding("IBM037");
                case "ASCII":
                    return Encoding.ASCII;
                case "UTF-8":
                    return Encoding.UTF8;
                case "UTF-16":
                    // Encoding.Unicode is little-endian UTF-16.
                    return Encoding.Unicode;
                default:
                    return Encoding.UTF8;
            }
        }

        /// <summary>
        /// Packs the bodies of all messages in the queue into a zip archive, then compresses the
        /// archive again with gzip, which is why the Format is Gz while the name, a random GUID,
        /// ends in ".zip".
        /// </summary>
        public static Transfer ActionGetAllFilesAsZip(MsmqOption msmqOption, string resourceName, string applicationName, string identifier, string encoding, string formatterName)
        {
            var filter = new MessagePropertyFilter
            {
                AdministrationQueue = false,
                ArrivedTime = false,
                CorrelationId = false,
                Priority = false,
                ResponseQueue = false,
                SentTime = false,
                Body = true,
                Label = false,
                Id = true,
            };

            // No message id is passed, so GetQueueData adds every message in the queue.
            var result = GetQueueMessagesData(msmqOption, filter, resourceName, encoding, formatterName);

            Transfer fileTranser = new Transfer();
            fileTranser.ContentType = "application/octet-stream";
            fileTranser.Format = FileFormat.Gz;
            fileTranser.Name = Guid.NewGuid().ToString() + ".zip";
            using (var tarStream = new MemoryStream())
            {
                byte[] content;
                // As in ActionGetFile, the gzip stream is disposed before ToArray so that its
                // footer is included.
                using (var zip = new GZipStream(tarStream, CompressionMode.Compress))
                {
                    // MessagePackageStream returns its stream rewound to 0, so the copy starts at
                    // the first byte of the archive.
                    using (Stream messageStream = MessagePackageStream(result))
                    {
                        try
                        {
                            CopyTo(messageStream, zip);
                        }
                        finally
                        {
                            messageStream.Close();
                        }
                    }
                }
                content = tarStream.ToArray();
                fileTranser.Size = content.Length;
                fileTranser.Content = content;
            }

            return fileTranser;
        }

        /// <summary>
        /// Writes each dictionary entry as a zip entry named after its key, with invalid file-name
        /// characters replaced by '_'. The caller owns the returned MemoryStream, which is
        /// positioned at 0.
        /// </summary>
        internal static Stream MessagePackageStream(Dictionary<string, byte[]> fileList)
        {
            MemoryStream outputMemoryStream = new MemoryStream();
            ZipLibrary.Zip.ZipOutputStream zipStream = new ZipLibrary.Zip.ZipOutputStream(outputMemoryStream);

            foreach (var x in fileList)
            {
                // Each body is first copied into its own MemoryStream and then fed to the zip
                // stream.
                MemoryStream tmpEntry = new MemoryStream();
                var output = x.Key;
                foreach (var c in Path.GetInvalidFileNameChars())
                {
                    output = output.Replace(c, '_');
                }
                using (MemoryStream messageStream = new MemoryStream(x.Value))
                {
                    try
                    {
                        CopyTo(messageStream, tmpEntry);
                    }
                    finally
                    {
                        messageStream.Close();
                    }
                }

                // Rewinding is needed because the copy left the position at the end, and copying
                // from there would write an empty entry.
                tmpEntry.Position = 0L;
                // Every entry gets the current local time as its timestamp, not the arrival time
                // of the message.
                var newEntry = new ZipLibrary.Zip.ZipEntry(output)
                {
                    DateTime = DateTime.Now
                };

                // PutNextEntry, copy, CloseEntry must run in this order for each entry. The
                // 4096-byte buffer matches the one used by CopyTo.
                zipStream.PutNextEntry(newEntry);
                ZipLibrary.Core.StreamUtils.Copy(tmpEntry, zipStream, new byte[4096]);
                zipStream.CloseEntry();
            }

            // Clearing IsStreamOwner lets Close write the zip central directory without closing
            // outputMemoryStream, which the caller still has to read.
            zipStream.IsStreamOwner = false;
            zipStream.Close();
            // Rewinds so the caller reads the archive from its start.
            outputMemoryStream.Position = 0L;
            return outputMemoryStream;
        }

        /// <summary>
        /// Opens the queue, applies the caller's filter and collects message bodies keyed by
        /// message id, either all of them or the one matching messageId. The name is first mapped
        /// by GetQueuePath and then overridden for two exact "system$" keys, as the comment below
        /// explains.
        /// </summary>
        private static Dictionary<string, byte[]> GetQueueMessagesData(MsmqOption msmqOption, MessagePropertyFilter filter, string uniqueName, string encoding, string formatterName, string messageId = null)
        {
            var queueName = GetQueuePath(msmqOption.ConnectionString, uniqueName).QueuePath;
            var result = new Dictionary<string, byte[]>();

            switch (uniqueName)
            {
                // These keys are the lowercase "system$" forms, not the display names used by
                // GetQueuePath. Any other name is opened by the path GetQueuePath builds, so a
                // display name addresses its system queue by direct format name.
                case ("system$;DEADXACT"):
                    queueName = $@"FORMATNAME:DIRECT=OS:{ReplaceLocalhost(msmqOption.ConnectionString)}\SYSTEM$;DeadXact";
                    break;
                case ("system$;DEADLETTER"):
                    queueName = $@"FORMATNAME:DIRECT=OS:{ReplaceLocalhost(msmqOption.ConnectionString)}\system$;DEADLETTER";
                    break;
                default:
                    break;
            }

            // The filter must be set before GetQueueData enumerates the queue, because the
            // enumerator fetches only the properties the filter enables.
            var queue = new System.Messaging.MessageQueue(queueName);
            queue.MessageReadPropertyFilter = filter;
            result = GetQueueData(queue, uniqueName, messageId, encoding, formatterName);
            return result;
        }

        /// <summary>
        /// Walks the queue without removing messages. With a blank messageId every message is
        /// added; otherwise the loop stops at the first message whose id matches, so a missing id
        /// returns an empty dictionary.
        /// </summary>
        private static Dictionary<string, byte[]> GetQueueData(System.Messaging.MessageQueue queue, string destinationName, string messageId, string encoding, string formatterName)
        {
            var result = new Dictionary<string, byte[]>();
            MessageEnumerator messageEnumerator = queue.GetMessageEnumerator2();

            while (messageEnumerator.MoveNext())
            {
                var message = messageEnumerator.Current;
                // The formatter is set on each message before its body is read, because
                // ReadAndAddMessage branches on the formatter's type.
                message.Formatter = GetMessageFormatter(formatterName, encoding);

                if (string.IsNullOrWhiteSpace(messageId))
                {
                    ReadAndAddMessage(encoding, result, message);
                }
                else if (message.Id == messageId)
                {
                    ReadAndAddMessage(encoding, result, message);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Turns one message body into bytes, and the path depends on the formatter. The None
        /// formatter's Body string is stored as UTF-8. A Json body stream is read as UTF-8 text and
        /// stored as UTF-8. For all other formatters the raw body stream is read as text and
        /// re-encoded with the chosen encoding.
        /// </summary>
        private static void ReadAndAddMessage(string encoding, Dictionary<string, byte[]> result, Message message)
        {
            if (message.Formatter.GetType() == typeof(NoneMessageFormatter))
            {
                var res = (string)message.Body;
                result.Add(message.Id, Encoding.UTF8.GetBytes(res));
            }
            else if (message.Formatter.GetType() == typeof(JsonMessageFormatter))
            {
                // The raw BodyStream is read here rather than Body, so the bytes are not
                // deserialized as JSON.
                StreamReader sr = new StreamReader(message.BodyStream, Encoding.UTF8);
                string res = sr.ReadToEnd();
                result.Add(message.Id, Encoding.UTF8.GetBytes(res));       
            }
            else
            {
                // StreamReader's default is UTF-8 with byte-order-mark detection. The text is then
                // encoded with the chosen encoding, so with "ASCII" any non-ASCII character
                // becomes '?'.
                var encode = GetEncoding(encoding); 
                using (var reader = new StreamReader(message.BodyStream))
                {
                    result.Add(message.Id, encode.GetBytes(reader.ReadToEnd()));
                }
            }
        }

        /// <summary>
        /// Copies from the source's current position to its end in blocks of 4096 bytes, stopping
        /// when Read returns 0. It neither rewinds nor flushes either stream.
        /// </summary>
        internal static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Collects queues in a fixed order: private first, then public, then system, each only
        /// when its option flag is set. A flag left off adds nothing, and all three off give an
        /// empty list.
        /// </summary>
        public static List<MsmqDetail> EnumerateQueues(MsmqOption option)
        {
            List<MsmqDetail> messageQueues = new List<MsmqDetail>();
            if (option.ListPrivateQueues)
            {
                messageQueues.AddRange(EnumeratePrivateQueues(option));
            }
            if (option.ListPublicQueues)
            {
                messageQueues.AddRange(EnumeratePublicQueues(option));
            }
            if (option.ListSystemQueues)
            {
                messageQueues.AddRange(EnumerateSystemQueues(option));
            }
            return messageQueues;
        }

        /// <summary>
        /// Builds entries for the journal, dead-letter and transactional dead-letter queues. Their
        /// names are the text after ';' in the path, such as "DEADLETTER", which
        /// ConvertQueuesToResources later maps to display names. Any exception ends the loop
        /// silently and returns the entries gathered so far.
        /// </summary>
        private static List<MsmqDetail> EnumerateSystemQueues(MsmqOption option)
        {
            List<MsmqDetail> messageQueues = new List<MsmqDetail>();
            try
            {
                var queues = GetSystemQueuesByMachine(ReplaceLocalhost(option.ConnectionString));
                foreach (var q in queues)
                {
                    // For the path "FormatName:DIRECT=OS:.\system$;JOURNAL" the split on ';' gives
                    // "JOURNAL".
                    var name = q.Path.Split(';')[1];
                    if (IsExcluded(name, option))
                    {
                        continue;
                    }

                    // Both size limits are set to long.MaxValue, and ConvertQueuesToResources
                    // skips the quota test for system queues.
                    MsmqDetail messageQueueInformation = new MsmqDetail
                    {
                        Name = name,
                        Server = ReplaceLocalhost(option.ConnectionString),
                        Path = q.Path,
                        MsmqQueueType = MsmqType.System,
                        MaxJournalSizeInBytes = long.MaxValue,
                        MaxSizeInBytes = long.MaxValue
                    };
                    // The entry is added before it is evaluated, so a failure in EvalutateQueue is
                    // kept on the entry instead of dropping the queue.
                    messageQueues.Add(messageQueueInformation);

                    EvalutateQueue(messageQueueInformation, q);
                }
            }
            catch
            {
                // ignored
            }

            return messageQueues;
        }

        /// <summary>
        /// Fills MinTimestamp and, when there is one, QueueDepth. An error is stored in the
        /// Exception property and not thrown, and ConvertQueuesToResources turns that stored error
        /// into a Critical status.
        /// </summary>
        private static void EvalutateQueue(MsmqDetail msmqDetail, System.Messaging.MessageQueue messageQueue)
        {
            try
            {

                msmqDetail.MinTimestamp = MessageMinTimestamp(messageQueue);
                // The "is DateTime" test holds when the nullable has a value. The
                // DateTime.MaxValue returned for an empty queue also passes the test, so the depth
                // is counted for empty queues as well.
                if (msmqDetail.MinTimestamp is DateTime && msmqDetail.MinTimestamp != DateTime.MinValue)
                {
                    msmqDetail.QueueDepth = MessageQueueDepth(messageQueue);
                }
            }
            catch (Exception ex)
            {
                msmqDetail.Exception = ex;
            }
        }

        /// <summary>
        /// Lists the public queues of the host and builds one entry per queue that is not excluded.
        /// A failure on one queue is logged and the loop goes on. A failure to list the queues is
        /// logged, and whatever was gathered is returned.
        /// </summary>
        private static List<MsmqDetail> EnumeratePublicQueues(MsmqOption option)
        {
            List<MsmqDetail> messageQueues = new List<MsmqDetail>();
            try
            {
                // The criteria use the raw connection string, without the "localhost" replacement
                // that the private and system paths apply.
                var publicQueues = System.Messaging.MessageQueue.GetPublicQueues(new MessageQueueCriteria { MachineName = option.ConnectionString });
                foreach (var publicQueue in publicQueues)
                {
                    try
                    {
                        // QueueName can throw errors in some cases
                        var name = publicQueue.QueueName;

                        if (IsExcluded(name, option))
                        {
                            continue;
                        }

                        MsmqDetail messageQueueInformation = new MsmqDetail
                        {
                            Name = name,
                            Server = publicQueue.MachineName,
                            Path = publicQueue.Path,
                            MsmqQueueType = MsmqType.Public,
                        };
                        messageQueues.Add(messageQueueInformation);

                        // A failure to read the size limits is kept separate from other failures:
                        // the sizes become -1, and ExceptionQuota makes TestQuota mark the
                        // resource Critical.
                        try
                        {
                            messageQueueInformation.MaxJournalSizeInBytes = publicQueue.MaximumJournalSize;
                            messageQueueInformation.MaxSizeInBytes = publicQueue.MaximumQueueSize;
                        }
                        catch (Exception ex)
                        {
                            log.Error(string.Format("Failed to get MaximumJournalSize and MaximumQueueSize from public queue {0}", name), ex);
                            messageQueueInformation.MaxJournalSizeInBytes = -1;
                            messageQueueInformation.MaxSizeInBytes = -1;
                            messageQueueInformation.ExceptionQuota = ex;
                        }

                        EvalutateQueue(messageQueueInformation, publicQueue);
                    }
                    catch (Exception ex)
                    {
                        // An exception that escapes after the entry was added leaves that entry in
                        // the list without its evaluation.
                        string idAndNameOfPrivateQueue = GetNameAndIdOfQueue(publicQueue);
                        log.Error(string.Format("Failed to evaluate public queue {0}", idAndNameOfPrivateQueue), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to evaluate public queues on server {0}", ReplaceLocalhost(option.ConnectionString)), ex);
            }

            return messageQueues;
        }

        /// <summary>
        /// Same flow as EnumeratePublicQueues, but for the private queues of the host. Server is
        /// the queue's machine name with "localhost" replaced by ".", which TestQuota later uses to
        /// build its lookup key.
        /// </summary>
        private static List<MsmqDetail> EnumeratePrivateQueues(MsmqOption option)
        {
            List<MsmqDetail> messageQueues = new List<MsmqDetail>();
            try
            {
                System.Messaging.MessageQueue[] privateQueues = System.Messaging.MessageQueue.GetPrivateQueuesByMachine(ReplaceLocalhost(option.ConnectionString));
                foreach (var privateQueue in privateQueues)
                {
                    try
                    {
                        // QueueName can throw errors in some cases
                        var name = privateQueue.QueueName;

                        if (IsExcluded(name, option))
                        {
                            continue;
                        }

                        MsmqDetail messageQueueInformation = new MsmqDetail
                        {
                            Name = name,
                            Server = ReplaceLocalhost(privateQueue.MachineName),
                            Path = privateQueue.Path,
                            MsmqQueueType = MsmqType.Private,
                        };
                        messageQueues.Add(messageQueueInformation);

                        try
                        {
                            messageQueueInformation.MaxJournalSizeInBytes = privateQueue.MaximumJournalSize;
                            messageQueueInformation.MaxSizeInBytes = privateQueue.MaximumQueueSize;
                        }
                        catch (Exception ex)
                        {
                            log.Error(string.Format("Failed to get MaximumJournalSize and MaximumQueueSize from private queue {0}", name), ex);
                            messageQueueInformation.MaxJournalSizeInBytes = -1;
                            messageQueueInformation.MaxSizeInBytes = -1;
                            messageQueueInformation.ExceptionQuota = ex;
                        }

                        EvalutateQueue(messageQueueInformation, privateQueue);
                    }
                    catch (Exception ex)
                    {
                        string idAndNameOfPrivateQueue = GetNameAndIdOfQueue(privateQueue);
                        log.Error(string.Format("Failed to evaluate private queue {0}", idAndNameOfPrivateQueue), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to evaluate private queues on server {0}", ReplaceLocalhost(option.ConnectionString)), ex);
            }

            return messageQueues;
        }


        /// <summary>
        /// Each property is read in its own try block, so a queue whose name or id cannot be read
        /// still yields a log string, with "[UNKNOWN]" in place of the value that failed.
        /// </summary>
        private static string GetNameAndIdOfQueue(System.Messaging.MessageQueue privateQueue)
        {
            string name = null;
            try
            {
                name = privateQueue.QueueName;
            }
            catch
            { }

            Guid? id = null;
            try
            {
                id = privateQueue.Id;
            }
            catch
            { }
            return string.Format("name: {0} and id: {1}", name ?? "[UNKNOWN]", id.HasValue ? id.Value.ToString() : "[UNKNOWN]");
        }

        /// <summary>
        /// A queue is excluded when any filter's regular expression matches anywhere in its name;
        /// for example "^test" excludes "test_in". An empty filter list excludes nothing.
        /// </summary>
        private static bool IsExcluded(string name, MsmqOption option)
        {
            return option.ExcludeFilters.Any(ef => System.Text.RegularExpressions.Regex.IsMatch(name, ef.Filter));
        }


        /// <summary>
        /// Only the whole string "localhost", in any case, becomes "."; "localhost2" and "srv01"
        /// are returned unchanged.
        /// </summary>
        private static string ReplaceLocalhost(string address)
        {
            return System.Text.RegularExpressions.Regex.Replace(address, "^localhost$", ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Always returns three queue objects in a fixed order: journal, dead-letter, transactional
        /// dead-letter. The lowercase "system$" prefix is kept in their paths.
        /// </summary>
        private static System.Messaging.MessageQueue[] GetSystemQueuesByMachine(string hostName)
        {
            var queues = new System.Messaging.MessageQueue[3];
            var queueName = GetQueuePathSystem(hostName, "system$;JOURNAL");
            queues[0] = new System.Messaging.MessageQueue(queueName);
            queueName = GetQueuePathSystem(hostName, "system$;DEADLETTER");
            queues[1] = new System.Messaging.MessageQueue(queueName);
            queueName = GetQueuePathSystem(hostName, "system$;DEADXACT");
            queues[2] = new System.Messaging.MessageQueue(queueName);
            return queues;
        }

        private static string GetQueuePathSystem(string hostName, string queueName)
        {
            // Host "." and queue "system$;JOURNAL" give "FormatName:DIRECT=OS:.\system$;JOURNAL".
            var queue = @"FormatName:DIRECT=OS:" + hostName + @"\" + queueName;
            return queue;
        }

        private static string GetFullQueueName(string server, string queue)
        {
            // Trims both parts and places the queue under private$; for example "srv01" and "in"
            // give "FormatName:Direct=TCP:srv01\private$\in".
            var fullQueueName = "FormatName:Direct=TCP:" + server.Trim() + "\\private$\\" + queue.Trim();

            return fullQueueName;
        }

        /// <summary>
        /// Turns queue details into Resources sorted by name. A first pass decides whether any
        /// queue's limit asks for a quota test, and if so WMI usage is fetched once for the whole
        /// server. A failure there is logged and leaves usageData null, which makes TestQuota skip
        /// its check. System queues get display names, queues that failed evaluation become
        /// Critical, and names that clash are made unique.
        /// </summary>
        public static IEnumerable<Resource> ConvertQueuesToResources(MsmqOption msmqOption, List<MsmqDetail> queues, int applicationId)
        {
            var resourcesToSynchronize = new List<Resource>();
            List<PerformanceData> usageData = null;
            try
            {
                bool askForUsage = false;
                foreach (var queue in queues)
                {
                    // This pass looks limits up by the raw name, such as "DEADLETTER", while the
                    // second pass uses the display name.
                    var limit = GetLimitForQueue(msmqOption, queue.Name);
                    if (limit.EvaluationType == EvaluationType.Quota || limit.EvaluationType == EvaluationType.All)
                    {
                        askForUsage = true;
                        break;
                    }
                }
                // The WMI query runs only when at least one queue needs a quota test.
                if (askForUsage)
                {
                    usageData = GetQueueUsageFromWMI(msmqOption.ConnectionString);
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not GetQueueUsageFromWMI", ex);
            }

            foreach (var q in queues.OrderBy(q => q.Name))
            {
                var catagoryId = MessageQueueCategories.MSMQPrivateQueue;
                var resourceName = string.Format("{0}", q.Name);
                if (q.MsmqQueueType == MsmqType.Public)
                {
                    catagoryId = MessageQueueCategories.MSMQPublicQueue;
                }
                else if (q.MsmqQueueType == MsmqType.System)
                {
                    catagoryId = MessageQueueCategories.MSMQSystemQueue;
                    // The raw system names are mapped to the same display names that GetQueuePath
                    // accepts, so later actions on a resource reach the right queue.
                    if (resourceName == "DEADLETTER")
                    {
                        resourceName = "Dead-letter";
                    }
                    else if (resourceName == "JOURNAL")
                    {
                        resourceName = "Journal";
                    }
                    else if (resourceName == "DEADXACT")
                    {
                        resourceName = "Transactional dead-letter";
                    }
                }

                var resource = new Resource
                {
                    CategoryId = catagoryId,
                    ApplicationId = applicationId,
                    Name = resourceName
                };

                if (q.Exception == null)
                {
                    var limit = GetLimitForQueue(msmqOption, resourceName);

                    // The queue's own limit (its SpecificQueues entry, else the server's) is used for
                    // the time and depth evaluation as well as for the quota test below.
                    resource.StatusCode = EvaluateQueue(q, limit, out string logText);
                    resource.LogText = logText;

                    // System queues never get a quota test.
                    if (q.MsmqQueueType != MsmqType.System)
                    {
                        if (limit.EvaluationType == EvaluationType.Quota || limit.EvaluationType == EvaluationType.All)
                        {
                            resource = TestQuota(resource, q, usageData, limit);
                        }
                    }
                }
                else
                {
                    // A queue whose evaluation threw becomes Critical, with the exception message
                    // as its log text, and no limits are applied to it.
                    resource.StatusCode = ResourceStatusCode.Critical;
                    resource.LogText = q.Exception.Message;
                }

                // Make name unique by adding [n]
                string uniqueName = GetUniqueNameAndCount(resourcesToSynchronize.Select(r => r.Name), resource.Name, out int count);
                // When GetUniqueNameAndCount returns a name, the resource is renamed to it and the
                // Description records the original name and the number used.
                if (uniqueName != null)
                {
                    resource.Description = string.Format("Original name is: {0}. The [{1}] at the end is to handle the fact that Resources in Integration Manager are unique by case ignored names", resource.Name, count);
                    resource.Name = uniqueName;
                }

                resourcesToSynchronize.Add(resource);
            }
            return resourcesToSynchronize;
        }

        /// <summary>
        /// Changes the status only when usage data exists. When the size limits could not be read,
        /// the resource is set to Critical, or Critical text is appended if it already was
        /// Critical. Otherwise the usage entry named "server\queue" is compared with the quotas. A
        /// queue with no matching usage entry is left unchanged.
        /// </summary>
        private static Resource TestQuota(Resource resource, MsmqDetail queue, List<PerformanceData> performanceData, QuotaTimeLimit limit)
        {
            if (performanceData != null)
            {
                if (queue.ExceptionQuota == null)
                {
                    // For a private queue "private$\orders" on server "." the key is
                    // ".\private$\orders". The name is compared through Strings.Compare with its
                    // flag set to true.
                    var queueName = $"{queue.Server}\\{queue.Name}";
                    var pd = performanceData.FirstOrDefault(p => Strings.Compare(p.Name, queueName, true));
                    if (pd == null)
                    {
                        // A second lookup swaps '/' for '\' in the key, for names that use forward
                        // slashes.
                        pd = performanceData.FirstOrDefault(p => Strings.Compare(p.Name, queueName.Replace('/', '\\'), true));
                    }
                    if (pd != null)
                    {
                        // Quota is only checked when the time and depth evaluation has not already
                        // raised the resource to Warning, Error or Critical. A worse status is never
                        // replaced by a quota status.
                        if (resource.StatusCode != ResourceStatusCode.Warning && !(resource.StatusCode == ResourceStatusCode.Critical || resource.StatusCode == ResourceStatusCode.Error))
                        {
                            // BytesinQueue is scaled to kilobytes, the unit of MaxSizeInBytes (MSMQ's
                            // MaximumQueueSize), and compared with a percentage of it. With ErrorQuota 80 and
                            // MaxSizeInBytes 1024, the status changes once the queue holds more than 819.2 KB.
                            // Crossing the error quota gives Warning, not Critical.
                            if ((pd.BytesinQueue / 1024F) > ((limit.ErrorQuota / 100F) * queue.MaxSizeInBytes))
                            {
                                resource.StatusCode = ResourceStatusCode.Warning;
                                resource.LogText = "Quota exceeded, the allocated size is above the configured error threshold";
                            }
                            else if ((pd.BytesinQueue / 1024F) > ((limit.WarningQuota / 100F) * queue.MaxSizeInBytes))
                            {
                                resource.StatusCode = ResourceStatusCode.Warning;
                                resource.LogText = "Quota exceeded, the allocated size is above the configured warning threshold";
                            }
                        }
                    }
                }
                else
                {
                    // Can not evaluate quota for some reason that was registered in exception property for use in logging
                    if (resource.StatusCode != ResourceStatusCode.Critical)
                    {
                        resource.StatusCode = ResourceStatusCode.Critical;
                        resource.LogText = string.Format("Can not evaluate quota thresholds, Error: {0}", queue.ExceptionQuota?.Message);
                    }
                    else
                    {
                        resource.LogText = string.Format("{0} and can not evaluate quota thresholds, Error: {1}", resource.LogText, queue.ExceptionQuota?.Message);
                    }
                }
            }
            return resource;
        }

        /// <summary>
        /// Queries the formatted MSMQ performance data of the server for each queue's name and its
        /// byte counts. A ManagementException gives an empty list; any other exception propagates
        /// to ConvertQueuesToResources, which logs it.
        /// </summary>
        private static List<PerformanceData> GetQueueUsageFromWMI(string serverName)
        {
            List<PerformanceData> returnValue = new List<PerformanceData>();
            try
            {
                ManagementScope scope = null;
                ManagementPath path = new ManagementPath(string.Format(@"\\{0}\root\cimv2", serverName));

                if ((scope == null) || scope.Path.Server != path.Server)
                {
                    scope = new ManagementScope(path);
                    scope.Connect();
                }
                else
                    if (!scope.IsConnected)
                    {
                        scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", serverName));
                        scope.Connect();
                    }

                ObjectQuery query = new ObjectQuery("SELECT Name,BytesinQueue,BytesinJournalQueue FROM Win32_PerfFormattedData_msmq_MSMQQueue");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                // Each WMI object becomes one PerformanceData record. The counter values are
                // parsed from their text, so a value that does not parse throws out of this
                // method.
                returnValue = searcher.Get().Cast<ManagementObject>().Select(mo => new PerformanceData
                {
                    Name = mo["Name"].ToString(),
                    BytesinJournalQueue = long.Parse(mo["BytesinJournalQueue"].ToString()),
                    BytesinQueue = long.Parse(mo["BytesinQueue"].ToString())
                }).ToList();
                
            }
            catch (ManagementException)
            {
            }
            return returnValue;
        }

        /// <summary>
        /// Passes the oldest arrival time, converted to UTC, and the queue depth to
        /// EvaluateMessages. A null MinTimestamp stays null after the conversion.
        /// </summary>
        private static ResourceStatusCode EvaluateQueue(MsmqDetail queue, QuotaTimeLimit limit, out string logText)
        {
            var idString = queue.Name;
            switch (queue.Name)
            {
                case "DEADXACT":
                    idString = "Transactional dead-letter";
                    break;

                case "DEADLETTER":
                    idString = "Dead-letter";
                    break;

                case "JOURNAL":
                    idString = "Journal";
                    break;
            }

            return QueueEvaluationHelper.EvaluateMessages(limit, queue.MinTimestamp?.ToUniversalTime(), queue.QueueDepth, out logText, "{0} the 1st message arrival on the queue is older than the threshold of {1}", "{0} the queue depth is above the threshold of {1} message(s)");
        }

        /// <summary>
        /// The first SpecificQueues entry whose name matches exactly and case-sensitively wins;
        /// otherwise the server-wide settings act as the limit.
        /// </summary>
        private static QuotaTimeLimit GetLimitForQueue(MsmqOption settings, string name)
        {
            var queue = settings.SpecificQueues
                .FirstOrDefault(q => string.Compare(q.Name, name, false) == 0);

            QuotaTimeLimit limit = settings;

            if (queue != null)
            {
                limit = queue;
            }

            return limit;
        }

        /// <summary>
        /// Returns the arrival time of the message at the head of the queue. An empty queue gives
        /// DateTime.MaxValue. Errors other than a timeout are rethrown to EvalutateQueue, which
        /// stores them on the queue's detail.
        /// </summary>
        private static DateTime? MessageMinTimestamp(System.Messaging.MessageQueue msmqQueue)
        {
            // Filter properties to set when retrieving message
            // Used for performance reasons
            msmqQueue.MessageReadPropertyFilter = new MessagePropertyFilter
            {
                AdministrationQueue = false,
                ArrivedTime = true,
                CorrelationId = false,
                Priority = false,
                ResponseQueue = false,
                SentTime = false,
                Body = false,
                Label = false,
                Id = false
            };

            bool gotMessage = false;

            try
            {
                // TimeSpan(1) is a single tick, so the peek does not wait. On an empty queue it
                // fails at once with IOTimeout, which is handled below.
                using (System.Messaging.Message message = msmqQueue.Peek(new TimeSpan(1)))
                {
                    if (message == null)
                    {
                        return DateTime.MaxValue;
                    }

                    gotMessage = true;
                    return message.ArrivedTime;
                }
            }
            catch (MessageQueueException mex)
            {
                if (mex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                {
                    return DateTime.MaxValue;
                }
                else if (gotMessage)
                {
                    // The message disappered, someone else handled it, we are fine
                    return DateTime.MaxValue;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes one message by id, resolving display names through GetQueuePath. It returns true
        /// when the receive succeeds; every failure is thrown to the caller, so false is never
        /// returned.
        /// </summary>
        public static bool DeleteMessageFromQueue(string serverName, string queueName, bool isTransactional, string id)
        {
            var queueNames = GetQueuePath(serverName, queueName);
            var queue = new System.Messaging.MessageQueue(queueNames.QueuePath);

            if (isTransactional)
            {
                // Single runs the receive in its own internal MSMQ transaction, which a
                // transactional queue requires.
                queue.ReceiveById(id, MessageQueueTransactionType.Single);
            }
            else
            {
                // For a non-transactional queue the receive waits up to 30 seconds for the message
                // with that id.
                queue.ReceiveById(id, new TimeSpan(0, 0, 30));
            }

            return true;
        }

        /// <summary>
        /// Counts messages by turning off every message property and reading a snapshot of all
        /// messages. It replaces the queue's read filter, so a filter set earlier on the same queue
        /// object is lost.
        /// </summary>
        private static int MessageQueueDepth(System.Messaging.MessageQueue queue)
        {
            MessagePropertyFilter filter = new MessagePropertyFilter
            {
                AdministrationQueue = false,
                ArrivedTime = false,
                CorrelationId = false,
                Priority = false,
                ResponseQueue = false,
                SentTime = false,
                Body = false,
                Label = false,
                Id = false
            };

            queue.MessageReadPropertyFilter = filter;
            return queue.GetAllMessages().Count();
        }

        #endregion Public Methods
    }
}
