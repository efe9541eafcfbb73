/*
 * Adds a FreeEvaluationType to the inherited warning and error limits.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class FreeLimit : Limit
    {
       public FreeEvaluationType EvaluationType { get; set; }
    }
}
