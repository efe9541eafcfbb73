using System;
using System.Xml.Serialization;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// A recipient of a monitor view's alarms. Users are left out of the alarm XML; alarm plugins
    /// send to MailAddress, one message per UserId (see LightUserComparer).
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "User")]
    public class LightUser : AlarmBaseClass
    {
        public int UserId { get; set; }
        public string MailAddress { get; set; }
    }
}
