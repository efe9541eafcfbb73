namespace CYNOVIK.MonitorAgent.BizTalk.Models.Database
{
    /// <summary>
    /// The state a suspended instance is kept under in the agent database: the message box's
    /// InstanceStatus values for suspended resumable (4) and suspended not resumable (32).
    /// </summary>
    public enum SuspendedInstanceStates : short
    {
        Suspended_resumable = 4,
        Suspended_not_resumable = 32
    }
}
