/*
 * Base for location settings that also carry a host name and port.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces
{
    public abstract class BaseHostLocationConfiguration : BaseLocationConfiguration
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }


}
