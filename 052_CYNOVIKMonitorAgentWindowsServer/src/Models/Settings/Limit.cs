/*
 * Holds a warning threshold and an error threshold as integers.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class Limit
    {
        public int WarningLimit { get; set; }
        public int ErrorLimit { get; set; }
    }
}
