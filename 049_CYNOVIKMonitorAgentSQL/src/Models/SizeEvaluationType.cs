/*
 * Lists two units a size check can use: percent or megabytes.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public enum SizeEvaluationType
    {
        Percent,
        Megabyte
    }
}
