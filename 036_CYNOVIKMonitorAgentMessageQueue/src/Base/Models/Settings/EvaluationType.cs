namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings
{
    /// <summary>
    /// How a queue is evaluated beside the age of its first message and its depth: Quota adds
    /// the queue's fill level against its maximum (MSMQ storage quota, Service Bus size). The
    /// callers name the values in three ways; the second group are those other names.
    /// </summary>
    public enum EvaluationType
    {
        Time = 0,
        Quota = 1,
        Quota_and_Time = 2,
        Quota_or_Time = 3,

        Size = Quota,
        All = Quota_and_Time,
        Both = Quota_or_Time,
        PresetMaxNumberOfMessages = Time,
        PercentageOfMaxNumberOfMessages = Quota,
        PresetMaxNumberOfMessagesInPercentageOfMax = Quota_or_Time
    }
}
