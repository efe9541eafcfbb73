/*
 * Extends the shared location settings with a host name and a port number.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.Models.Interfaces
{
    public abstract class BaseHostLocationConfiguration : BaseLocationConfiguration
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }
}
