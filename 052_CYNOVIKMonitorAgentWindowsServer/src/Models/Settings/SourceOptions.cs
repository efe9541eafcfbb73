/*
 * Its only setting is the source's Name.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class SourceOptions
    {
        public string Name { get; set; }
    }
}
