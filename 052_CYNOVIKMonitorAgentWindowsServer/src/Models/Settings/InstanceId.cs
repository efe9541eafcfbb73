/*
 * Wraps one numeric event instance id for use in settings lists.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class InstanceId
    {
        public long Value { get; set; }
    }
}
