/*
 * A custom field attached to an integration, holding its typed values, serializable through
 * AlarmBaseClass.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    [Serializable]
    [XmlRoot(ElementName = "CustomField")]
    public class LightCustomField : AlarmBaseClass
    {
        public int CustomFieldId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
        public LightCustomFieldType ValueType { get; set; }

        /// <summary>
        /// Each entry is written as a CustomValue element; no constructor creates this list, so it
        /// stays null until set.
        /// </summary>
        [XmlArrayItem("CustomValue")]
        public List<LightCustomValue> CustomValues { get; set; }
    }
}
