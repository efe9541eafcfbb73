/*
 * Shared date-time format strings with seven fractional-second digits; the second appends the
 * time-zone offset through K.
 */
namespace CYNOVIK.MonitorAgent.LogicApps.Models
{
    public class Constants
    {
        public const string DATEFORMAT = "yyyy-MM-dd HH:mm:ss.fffffff";
        public const string DATEFORMATWITHZONE = "yyyy-MM-ddTHH:mm:ss.fffffff%K";
    }
}
