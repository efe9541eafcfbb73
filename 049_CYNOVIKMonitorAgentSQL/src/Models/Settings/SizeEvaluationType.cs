/*
 * Names the two ways a size can be evaluated: as a percentage or in megabytes.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.Settings {
    public enum SizeEvaluationType {
        Percent = 0,
        Megabyte = 1
    }
}
