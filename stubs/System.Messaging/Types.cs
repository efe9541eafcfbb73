// Stands in for the MSMQ client (System.Messaging); see System.Messaging.csproj.
using System.Runtime.InteropServices;

namespace System.Messaging
{
    /// <summary>
    /// Members here are numbered 0 to 3 in order, unlike System.Messaging, where each code is its
    /// own MSMQ error number, so a cast to or from int gives other values.
    /// </summary>
    public enum MessageQueueErrorCode
    {
        IOTimeout,
        QueueNotFound,
        MessageAlreadyReceived,
        AccessDenied,
    }

    public class MessageQueueException : ExternalException
    {
        internal MessageQueueException(MessageQueueErrorCode errorCode, string message) : base(message)
        {
            MessageQueueErrorCode = errorCode;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; }
    }

    public enum MessageQueueTransactionType
    {
        None,
        Automatic,
        Single,
    }

    public enum QueueAccessMode
    {
        Send,
        Peek,
        Receive,
        SendAndReceive,
    }

    public enum EncryptionRequired
    {
        None,
        Optional,
        Body,
    }

    public class MessageQueueCriteria
    {
        public string MachineName { get; set; }
    }

    /// <summary>
    /// Which message properties a read should fetch; every message read here carries them all.
    /// </summary>
    public class MessagePropertyFilter
    {
        public bool AdministrationQueue { get; set; }
        public bool ArrivedTime { get; set; }
        public bool Body { get; set; }
        public bool CorrelationId { get; set; }
        public bool Id { get; set; }
        public bool Label { get; set; }
        public bool Priority { get; set; }
        public bool ResponseQueue { get; set; }
        public bool SentTime { get; set; }
        public bool SourceMachine { get; set; }
        public bool UseAuthentication { get; set; }
        public bool UseEncryption { get; set; }
        public bool UseJournalQueue { get; set; }
    }
}
