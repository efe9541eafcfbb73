/*
 * Adds an Enabled switch, a FreeEvaluationType and an integer Duration to the inherited warning
 * and error limits.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class NetworkUsageLimit : Limit
    {
        public bool Enabled { get; set; }
        public FreeEvaluationType EvaluationType { get; set; }
        public int Duration { get; set; }
    }
}
