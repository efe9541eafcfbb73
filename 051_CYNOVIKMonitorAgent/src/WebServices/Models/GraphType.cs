/*
 * The chart kinds a graph can be drawn as: line or bar.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public enum GraphType
    {
        Line,
        Bar
    }
}
