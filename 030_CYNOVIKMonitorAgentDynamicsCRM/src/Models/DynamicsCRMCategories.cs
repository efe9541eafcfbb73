namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// Category ids of the agent's resources. Workflow to BusinessProcessFlow follow the CRM
    /// workflow category option values (0 to 4), as WorkflowHelper adds the category to Workflow.
    /// </summary>
    public static class DynamicsCRMCategories
    {
        public const int DynamicsCRMInstance = 1;
        public const int ResourcesInUse = 2;
        public const int Audit = 3;
        public const int Workflow = 10;
        public const int Dialog = 11;
        public const int BusinessRule = 12;
        public const int Action = 13;
        public const int BusinessProcessFlow = 14;
        public const int ProcessingStep = 20;
    }
}
