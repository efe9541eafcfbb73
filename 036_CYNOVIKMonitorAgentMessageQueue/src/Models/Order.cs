/*
 * Sort direction for message lists; ListMessagesViewModel picks its sort icon from it.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.Models
{
    public enum Order
    {
        ASC,
        DESC,
    }
}
