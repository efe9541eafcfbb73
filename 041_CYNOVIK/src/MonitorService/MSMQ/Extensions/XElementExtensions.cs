/*
 * Reads a child element's text, using a default for optional elements and raising an error for
 * missing required ones. Only the first matching child counts, and an existing child returns its
 * Value even when empty, so the default applies only when the child is absent. Every failure is
 * rethrown as a plain Exception naming the parent element.
 */
namespace CYNOVIK.MonitorService.MSMQ.Extensions
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml.Linq;

    public static class XElementExtensions
    {
        public static string ElementValue(this XElement element, string name, string defaultValue, bool valueRequired)
        {
            try
            {
                Trace.WriteLine($"Reading property {name}.");
                // Required reads ignore defaultValue, so ElementValue("Name", "x", true) on an
                // element without Name throws.
                var value = valueRequired ? null : defaultValue;
                if (element.Elements(name).Any())
                {
                    return element.Elements(name).FirstOrDefault().Value;
                }

                if (valueRequired)
                {
                    if ((value == null) || (value.Length == 0))
                    {
                        throw new ArgumentException(
                            $"Value for property '{element.Name}' is missing. A value must be provided for this attribute since it has been deemed required by current operation.",
                            element.Name.ToString());
                    }
                }

                return value;
            }
            catch (Exception)
            {
                throw new Exception($"Failed to read value from XElement: '{element.Name}'.");
            }
        }
    }
}
