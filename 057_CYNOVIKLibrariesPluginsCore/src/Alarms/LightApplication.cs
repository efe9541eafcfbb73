using System;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// Serialized as a Application element of a Resource; stylesheets read its Name, Description and WebSite.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Application")]
    public class LightApplication : AlarmBaseClass
    {
        public int ApplicationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
    }
}
