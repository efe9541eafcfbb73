/*
 * A monitored resource with its status and log text, serialized as a Resource element inside a
 * monitor view's ChangedResources.
 */
using System;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    [Serializable]
    [XmlRoot(ElementName = "Resource")]
    public class LightResource : AlarmBaseClass
    {
        public int ResourceId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
        public LightSource Source { get; set; }
        public LightCategory Category { get; set; }
        public LightApplication Application { get; set; }
        /// <summary>
        /// Same status type as LightMonitorView.StatusCode, so both serialize the same StatusCode
        /// shape.
        /// </summary>
        public LightMonitorStatusCode StatusCode { get; set; }
        public string LogText { get; set; }
    }
}
