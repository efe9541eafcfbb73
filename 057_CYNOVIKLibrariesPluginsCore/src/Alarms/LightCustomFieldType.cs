using System;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// Value type of a custom field or value: written as &lt;ValueType CustomFieldTypeId="1"&gt;Text&lt;/ValueType&gt;,
    /// so stylesheets can test ValueType = 'Text' (any other type is shown as a file link).
    /// </summary>
    [Serializable]
    public class LightCustomFieldType : AlarmBaseClass
    {
        [XmlAttribute]
        public int CustomFieldTypeId { get; set; }

        [XmlText]
        public string Name { get; set; }
    }
}
