/*
 * Two date-time format strings; the second adds a T separator and the time-zone offset.
 */
namespace CYNOVIK.MonitorAgent.AzureAppServices.Models
{
    public class Constants
    {
        public const string DATEFORMAT = "yyyy-MM-dd HH:mm:ss.fffffff";
        public const string DATEFORMATWITHZONE = "yyyy-MM-ddTHH:mm:ss.fffffff%K";
    }
}
