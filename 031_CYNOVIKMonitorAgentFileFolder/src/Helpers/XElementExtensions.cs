using CYNOVIK.MonitorAgent.FileFolder.Properties;
using System;
using System.Linq;
using System.Xml.Linq;

using System.Diagnostics;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    public static class XElementExtensions
    {
        /// <summary>
        /// Captures the value of an XML element.
        /// </summary>
        /// <param name="element">Element of interest.</param>
        /// <param name="name">Name of element we want to read.</param>
        /// <param name="defaultValue">Default value we should return if an element could not be found.</param>
        /// <param name="valueRequired">Indicator whether or not this is a required value.</param>
        /// <returns>The element value if found, otherwise a default value - or, if the value is required, an exception.</returns>
        public static string ElementValue( this XElement element, string name, string defaultValue, bool valueRequired )
        {
            try
            {
                Trace.WriteLine( String.Format( "Reading property {0}.", name ) );

                // A required value ignores defaultValue, so a missing element always throws.
                var returnValue = valueRequired ? null : defaultValue;

                if ( element.Elements( (XName)name ).Any() )
                    return element.Elements( (XName)name ).FirstOrDefault().Value;

                if ( valueRequired )
                    if ( returnValue == null || returnValue.Length == 0 )
                        throw new ArgumentException( paramName: element.Name.ToString(), message: String.Format( "Value for property '{0}' is missing. A value must be provided for this attribute since it has been deemed required by current operation.", element.Name ) );

                return returnValue;
            }
            catch ( Exception exceptionMessage )
            {
                // Every failure, including the missing-value ArgumentException, surfaces as a
                // plain Exception naming only the element.
                throw new Exception( String.Format( "Failed to read value from XElement: '{0}'.", element.Name ) );
            }
        }
    }
}
