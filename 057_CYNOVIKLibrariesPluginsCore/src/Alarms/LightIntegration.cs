/*
 * An integration inside a monitor view, carrying its custom fields, serializable through
 * AlarmBaseClass.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    [Serializable]
    [XmlRoot(ElementName = "Integration")]
    public class LightIntegration : AlarmBaseClass
    {
        public int IntegrationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }

        /// <summary>
        /// Each entry is written as a CustomField element; this list is null unless assigned.
        /// </summary>
        [XmlArrayItem("CustomField")]
        public List<LightCustomField> CustomFields { get; set; }
    }
}
