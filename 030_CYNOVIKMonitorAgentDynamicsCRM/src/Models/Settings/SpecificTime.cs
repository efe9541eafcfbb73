namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings
{
    /// <summary>
    /// Time limits for one named workflow or processing step, used in place of the instance's
    /// workflow options.
    /// </summary>
    public class SpecificTime : WorkflowOptions
    {
        public string Name { get; set; }
    }
}
