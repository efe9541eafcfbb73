/*
 * Lists look-back spans of an hour, a day or a week, numbered 0 to 2.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public enum PastType
    {
        Hour = 0,
        Day = 1,
        Week = 2
    }
}
