/*
 * Status code number and name for a monitor view or resource.
 */
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// With no XmlRoot attribute, ToXml names the root element LightMonitorStatusCode.
    /// </summary>
    public class LightMonitorStatusCode : AlarmBaseClass
    {
        public int StatusCode { get; set; }
        public string Name { get; set; }
    }
}
