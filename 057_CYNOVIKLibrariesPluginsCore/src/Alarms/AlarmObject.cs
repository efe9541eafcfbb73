/*
 * Root alarm payload: header fields plus monitor views. The inherited ToXml turns it into XML,
 * where each list entry becomes a MonitorView element, and that XML can then be passed as the body
 * to TransformMessage.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    [Serializable]
    public class AlarmObject : AlarmBaseClass
    {
        [XmlArrayItem("MonitorView")]
        public List<LightMonitorView> MonitorViews { get; set; }

        public string Version { get; set; }
        public string Environment { get; set; }
        public string Customer { get; set; }

        public DateTime Created { get; set; }
        public string WebClientUrl { get; set; }

        /// <summary>
        /// ProductStatus is left out of the XML that ToXml produces.
        /// </summary>
        [XmlIgnore]
        public ProductStatus ProductStatus { get; set; }

        public AlarmObject()
        {
            // Starts empty, so a fresh alarm serializes an empty list and callers can add views
            // without a null check.
            MonitorViews = new List<LightMonitorView>();
        }
    }
}
