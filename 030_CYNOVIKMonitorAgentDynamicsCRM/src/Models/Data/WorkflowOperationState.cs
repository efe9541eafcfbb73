namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data
{
    /// <summary>
    /// The CRM async operation state (statecode) values.
    /// </summary>
    public enum WorkflowOperationState
    {
        Ready = 0,
        Suspended = 1,
        Locked = 2,
        Completed = 3
    }
}
