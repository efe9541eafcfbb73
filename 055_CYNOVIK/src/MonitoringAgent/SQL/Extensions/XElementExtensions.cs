/*
 * Extension helpers that read a child element's text from an XElement and fall back to a default
 * when the child is missing. The four-argument overload can also require a non-empty result.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIK.MonitoringAgent.SQL.Extensions
{
    public static class XElementExtensions
    {
        public static String ElementValue(this XElement element, string key, string defaultValue)
        {
            return ElementValue(element, key, defaultValue, false);
        }

        public static String ElementValue(this XElement element, string key, string defaultValue, bool isMandatory)
        {
            string tmp = null;
            try
            {
                // A missing child makes Element return null, so reading Value throws, and the
                // catch substitutes defaultValue.
                tmp = element.Element(key).Value;
            }
            catch (Exception ex)
            {
                tmp = defaultValue;
            }

            // This runs after the fallback, so a null or empty default still throws when
            // isMandatory is true.
            if(isMandatory && String.IsNullOrEmpty(tmp))
                throw new System.Exception(String.Format("Missing value for '{0}'. This value is mandatory.", key));

            return tmp;
        }
    }
}
