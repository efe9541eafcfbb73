/*
 * Extension helpers for a monitoring agent: an inclusive date-range check, and two readers that
 * take a named attribute or child element value from an XElement, falling back to a default or
 * failing when the value is required.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace CYNOVIK.MonitorAgent.NonEvents
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Compares if a datetime is within or equal with range.
        /// </summary>
        public static bool InRange(this DateTime dateToCheck, DateTime startDate, DateTime endDate)
        {
            // Both bounds are inclusive; if startDate is after endDate, no date matches.
            return dateToCheck >= startDate && dateToCheck <= endDate;
        }

        public static string AttributeValue(this XElement element, string name, string defaultValue, bool valueRequired)
        {
            try
            {
                Trace.WriteLine(string.Format("Reading property {0}.", name));

                // A required read ignores defaultValue, so a missing attribute can only end in the
                // exception below, even when a default is passed.
                var value = valueRequired ? null : defaultValue;

                if (element.Attributes(name).Any())
                {
                    // The first matching attribute wins; a present but empty attribute returns an
                    // empty string even when required, because the length check below runs only
                    // when it is absent.
                    return element.Attributes(name).FirstOrDefault().Value;
                }
                if (valueRequired)
                {
                    if (value == null || value.Length == 0)
                    {
                        throw new ArgumentException(string.Format("Value for property '{0}' is missing. A value must be provided for this attribute since it has been deemed required by current operation.", element.Name), element.Name.ToString());
                    }
                }

                return value;
            }
            catch (Exception)
            {
                // Every failure, including the ArgumentException above, surfaces as a plain
                // Exception naming the element, not the property.
                throw new Exception(string.Format("Failed to read value from XElement: '{0}'.", element.Name));
            }
        }

        public static string ElementValue(this XElement element, string name, string defaultValue, bool valueRequired)
        {
            try
            {
                Trace.WriteLine(string.Format("Reading property {0}.", name));

                // Same fallback rules as AttributeValue, applied to child elements; the first
                // child's Value joins the text of all its descendants.
                var value = valueRequired ? null : defaultValue;

                if (element.Elements(name).Any())
                {
                    return element.Elements(name).FirstOrDefault().Value;
                }
                if (valueRequired)
                {
                    if (value == null || value.Length == 0)
                    {
                        throw new ArgumentException(string.Format("Value for property '{0}' is missing. A value must be provided for this attribute since it has been deemed required by current operation.", element.Name), element.Name.ToString());
                    }
                }

                return value;
            }
            catch (Exception)
            {
                throw new Exception(string.Format("Failed to read value from XElement: '{0}'.", element.Name));
            }
        }
    }

}
