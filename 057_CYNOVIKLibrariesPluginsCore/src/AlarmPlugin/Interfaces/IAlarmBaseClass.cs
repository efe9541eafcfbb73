/*
 * Contract for serializing an object to XML and applying XSLT to XML text.
 */
namespace CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Interfaces
{
    public interface IAlarmBaseClass
    {
        string ToXml();
        string TransformMessage(string xsltBody, string body);
    }
}
