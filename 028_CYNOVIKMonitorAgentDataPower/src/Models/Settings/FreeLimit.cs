namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// A warning and an error level of free space or memory, in percent or as a fixed amount.
    /// </summary>
    public class FreeLimit : Limit
    {
        public FreeEvaluationType EvaluationType { get; set; }
    }
}
