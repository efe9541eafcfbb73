/*
 * Attaches a Name to a FreeLimit's thresholds and evaluation type.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class SpecificFreeLimit : FreeLimit
    {
        public string Name { get; set; }
    }
}
