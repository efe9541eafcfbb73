/*
 * One monitor view inside an alarm: its status, integrations and the resources that changed,
 * serializable through AlarmBaseClass.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    [Serializable]
    [XmlRoot(ElementName = "MonitorView")]
    public class LightMonitorView : AlarmBaseClass
    {
        public int MonitorViewId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
        public LightMonitorStatusCode StatusCode { get; set; }
        public int NumberOfMonitoredResources { get; set; }

        [XmlArrayItem("Integration")]
        public List<LightIntegration> Integrations { get; set; }

        [XmlArrayItem("Resource")]
        public List<LightResource> ChangedResources { get; set; }

        /// <summary>
        /// Users are kept out of the XML even though they travel with the view.
        /// </summary>
        [XmlIgnore]
        public List<LightUser> Users { get; set; }

        /// <summary>
        /// Only ChangedResources is created here; Integrations and Users stay null until assigned.
        /// </summary>
        public LightMonitorView()
        {
            ChangedResources = new List<LightResource>();
        }
    }
}
