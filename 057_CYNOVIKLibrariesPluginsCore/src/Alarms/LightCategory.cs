using System;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// Serialized as a Category element of a Resource; stylesheets read its Name, Description and WebSite.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Category")]
    public class LightCategory : AlarmBaseClass
    {
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
    }
}
