namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models
{
    /// <summary>
    /// The kind of an MSMQ queue: private, public (in the directory) or a system queue.
    /// </summary>
    public enum MsmqType
    {
        Private,
        Public,
        System
    }
}
