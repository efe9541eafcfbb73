// Stands in for the MSMQ client (System.Messaging); see System.Messaging.csproj and MessageStore.cs.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Transactions;

namespace System.Messaging
{
    public class MessageQueue : Component
    {
        public MessageQueue()
        {
        }

        public MessageQueue(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        private MessageStore Store => new MessageStore(Path);

        public string QueueName => Store.QueueName;

        public string MachineName => Store.MachineName;

        public string FormatName => $"DIRECT=OS:{MachineName}\\{QueueName}";

        public IMessageFormatter Formatter { get; set; } = new XmlMessageFormatter(new Type[0]);

        public MessagePropertyFilter MessageReadPropertyFilter { get; set; } = new MessagePropertyFilter();

        public Guid Id => Store.ReadProperties().Id;

        public string Label => Store.ReadProperties().Label;

        public bool Transactional => Store.ReadProperties().Transactional;

        public long MaximumQueueSize => Store.ReadProperties().MaximumQueueSize;

        public long MaximumJournalSize => Store.ReadProperties().MaximumJournalSize;

        public bool UseJournalQueue => Store.ReadProperties().UseJournalQueue;

        public bool Authenticate => Store.ReadProperties().Authenticate;

        public short BasePriority => Store.ReadProperties().BasePriority;

        public Guid Category => Store.ReadProperties().Category;

        public EncryptionRequired EncryptionRequired => Store.ReadProperties().EncryptionRequired;

        public DateTime CreateTime => Directory.GetCreationTime(Store.Folder);

        public DateTime LastModifyTime => Directory.GetLastWriteTime(Store.Folder);

        /// <summary>
        /// Fixed in this stub; the real property reports the access mode the queue was opened with.
        /// </summary>
        public QueueAccessMode AccessMode => QueueAccessMode.SendAndReceive;

        public bool CanRead => Store.Exists;

        public bool CanWrite => Store.Exists;

        /// <summary>
        /// Always empty in this stub, unlike MSMQ, which reports the multicast address set on the
        /// queue.
        /// </summary>
        public string MulticastAddress => string.Empty;

        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            return MessageStore.QueueNames(machineName, true).Select(n => new MessageQueue($"FormatName:DIRECT=OS:{machineName}\\{n}")).ToArray();
        }

        public static MessageQueue[] GetPublicQueues(MessageQueueCriteria criteria)
        {
            var machineName = criteria?.MachineName ?? ".";
            return MessageStore.QueueNames(machineName, false).Select(n => new MessageQueue($"FormatName:DIRECT=OS:{machineName}\\{n}")).ToArray();
        }

        /// <summary>
        /// The oldest message, left on the queue; waits up to the timeout for one to arrive.
        /// </summary>
        public Message Peek(TimeSpan timeout)
        {
            var store = Store;
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                var file = store.MessageFiles().FirstOrDefault();
                if (file != null)
                {
                    return store.Read(file, Formatter);
                }
                if (DateTime.UtcNow >= until)
                {
                    throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired.");
                }
                Thread.Sleep(50);
            }
        }

        public Message[] GetAllMessages()
        {
            var store = Store;
            return store.MessageFiles().Select(f => store.Read(f, Formatter)).ToArray();
        }

        public MessageEnumerator GetMessageEnumerator2()
        {
            var store = Store;
            return new MessageEnumerator(store, store.MessageFiles(), Formatter);
        }

        /// <summary>
        /// The timeout is ignored in this stub: a missing message throws at once, where MSMQ waits
        /// up to the timeout for it to arrive.
        /// </summary>
        public Message ReceiveById(string id, TimeSpan timeout)
        {
            var store = Store;
            foreach (var file in store.MessageFiles())
            {
                var message = store.Read(file, Formatter);
                if (message.Id == id)
                {
                    File.Delete(file);
                    return message;
                }
            }
            throw new InvalidOperationException("Message requested was not found in the queue specified.");
        }

        public Message ReceiveById(string id, MessageQueueTransactionType transactionType)
        {
            // The transaction type is ignored, so the removal happens at once and is not undone if
            // a transaction rolls back.
            return ReceiveById(id, TimeSpan.Zero);
        }

        public void Purge()
        {
            foreach (var file in Store.MessageFiles())
            {
                File.Delete(file);
            }
        }

        public void Send(object obj, MessageQueueTransactionType transactionType)
        {
            var message = obj as Message ?? new Message { Body = obj };
            Send(message, message.Label, transactionType);
        }

        /// <summary>
        /// Writes the body with the message's formatter, or else the queue's. With Automatic and an
        /// ambient transaction the message arrives when the transaction commits.
        /// </summary>
        public void Send(object obj, string label, MessageQueueTransactionType transactionType)
        {
            var message = obj as Message ?? new Message { Body = obj };
            var store = Store;
            // The queue's Transactional setting is not checked in this stub, so every send is
            // stored; MSMQ does not deliver a send whose transaction type does not match the
            // queue.
            store.EnsureExists();
            var body = message.WriteBody(Formatter);
            var sentTime = DateTime.Now;
            if (transactionType == MessageQueueTransactionType.Automatic && Transaction.Current != null)
            {
                Transaction.Current.EnlistVolatile(new SendOnCommit(() => store.Append(label, body, sentTime)), EnlistmentOptions.None);
            }
            else
            {
                store.Append(label, body, sentTime);
            }
        }

        private class SendOnCommit : IEnlistmentNotification
        {
            private readonly Action _send;

            internal SendOnCommit(Action send)
            {
                _send = send;
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                _send();
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                enlistment.Done();
            }
        }
    }
}
