/*
 * Extends the base service settings with a culture name string.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class ExtendedServiceSettings : VALRITO.Libraries.Service.Models.ServiceSettings
    {
        public string CultureInfo { get; set; }
    }
}
