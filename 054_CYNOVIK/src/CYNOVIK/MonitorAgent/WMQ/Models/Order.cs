/*
 * Sort direction codes: ascending is zero and descending is one.
 */
namespace CYNOVIK.MonitorAgent.WMQ.Models
{
    public enum Order
    {
        ASC = 0,
        DESC = 1
    }
}
