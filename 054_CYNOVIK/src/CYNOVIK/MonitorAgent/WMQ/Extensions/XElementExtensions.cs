/*
 * Reads one named child element's text from an XElement, with a fallback default when the value is
 * optional. When the child is absent and the value is required, the call fails. Every failure
 * inside the method surfaces as a plain Exception that names the parent element.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace CYNOVIK.MonitorAgent.WMQ.Extensions
{
    /// <summary>
    /// Contains functionality helping in extracting property values from xml.
    /// </summary>
    public static class XElementExtensions
    {
        /// <summary>
        /// Gets a string value component from an <see cref="XElement"/>; throws if a required value is not present.
        /// </summary>
        public static string ElementValue(this XElement element, string name, string defaultValue, bool valueRequired)
        {
            try
            {
                Trace.WriteLine(string.Format("Reading property {0}.", name));
                // A required value starts as null rather than the default, so a missing required
                // element always reaches the throw below. An optional one returns defaultValue,
                // which may itself be null or empty.
                string value = valueRequired ? null : defaultValue;
                if (element.Elements(name).Any())
                {
                    return element.Elements(name).FirstOrDefault().Value;
                }
                else
                {
                    if (valueRequired)
                    {
                        if (value == null || value.Length == 0)
                        {
                            throw new ArgumentException(string.Format(
                                "Value for property '{0}' is missing. A value must be provided for this attribute since " +
                                "it has been deemed required by current operation.", element.Name), element.Name.ToString());
                        }
                    }
                    return value;
                }
            }
            catch (Exception)
            {
                // The ArgumentException above is also caught here, so callers never see it, only
                // this Exception, and the inner exception is not attached.
                throw new Exception(string.Format("Failed to read value from XElement: '{0}'.", element.Name));
            }
        }
    }
}
