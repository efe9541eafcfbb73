namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data
{
    /// <summary>
    /// The CRM workflow category option values.
    /// </summary>
    public enum WorkflowCategory
    {
        Workflow = 0,
        Dialog = 1,
        BusinessRule = 2,
        Action = 3,
        BusinessProcessFlow = 4
    }
}
