/*
 * Queue depth evaluation modes; these integer values control which limit fields the form shows.
 */
namespace CYNOVIK.MonitorAgent.WMQ.Models.Settings
{
    public enum EvaluationType
    {
        None = 0,

        Fixed = 1,

        Percent = 2,

        ComesFirst = 3
    }
}
