/*
 * Returns the text of a named child of an XElement, using a caller default when it is absent
 * unless the caller marks it required.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Service.Extensions;
using System.Xml.XPath;
using CYNOVIK.Libraries.Service.DatabaseMetadata;
using CYNOVIK.Libraries.Service.Utils;
using CYNOVIK.Libraries.Utils;
using System.Diagnostics;
using CYNOVIK.Libraries.Service.Configuration;

namespace CYNOVIK.MonitoringAgent.SQL.Extensions
{
    public static class XElementExtensions
    {
        #region Public methods
        public static string ElementValue(this XElement element, string name, string defaultValue, bool valueRequired)
        {
            try
            {
                Trace.WriteLine(String.Format("Reading property {0}.", name));

                // With valueRequired set, the default is ignored, so a missing child can never
                // silently yield it.
                string value = valueRequired ? null : defaultValue;        // Ensure correct initial value depending on reguirements.

                // Only presence is tested: an existing but empty child returns an empty string,
                // even when required.
                if (element.Elements(name).Any())
                {
                    return element.Elements(name).FirstOrDefault().Value;
                }
                else
                {
                    if (valueRequired)
                    {
                        // Here value is always null, so a required but absent child always throws.
                        if (value == null || value.Length == 0)
                        {
                            throw new ArgumentException(String.Format("Value for property '{0}' is missing. A value must be provided for this attribute since it has been deemed required by current operation.", element.Name), element.Name.ToString());
                        }
                    }

                    return value;               // From method argument, either the given defaultValue or explicit null.
                }
            }
            catch (Exception)
            {
                // Every failure, the ArgumentException above included, is rethrown as a plain
                // Exception naming child and parent, so callers never see ArgumentException.
                throw new Exception(String.Format("Failed to read value from element '{0}' in parent XElement: '{1}'.", name, element.Name));
            }
        }
        #endregion
    }
}
