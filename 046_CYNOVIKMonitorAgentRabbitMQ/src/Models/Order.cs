/*
 * Sort direction with two values, ascending and descending.
 */
namespace CYNOVIK.MonitorAgent.RabbitMQ.Models
{
    public enum Order
    {
        ASC,
        DESC
    }
}
