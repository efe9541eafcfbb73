/*
 * Carries a single name, used as an exclusion entry in settings.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class ExcludeName
    {
        public string Name { get; set; }
    }
}
