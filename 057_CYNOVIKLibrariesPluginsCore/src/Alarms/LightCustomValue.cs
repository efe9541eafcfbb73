/*
 * A single custom value with its description, link and value type, serializable through
 * AlarmBaseClass.
 */
using System;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    [Serializable]
    [XmlRoot(ElementName = "CustomValue")]
    public class LightCustomValue : AlarmBaseClass
    {
        public int CustomValueId { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
        public LightCustomFieldType ValueType { get; set; }
    }
}
