/*
 * Builds a lookup of every specific culture known to the runtime. The key is the culture name, and
 * the value is a display label. The settings form's culture selector reads this lookup.
 */
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using System.Collections.Generic;
using System.Globalization;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Helpers
{
    public class AzureAppServicesStaticValues : IValues
    {
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public AzureAppServicesStaticValues()
        {
            var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);

            foreach (var culture in cultures)
            {
                // Each label is the native name followed by the culture name in parentheses. Add
                // throws if a culture name appears twice.
                CultureInfoList.Add(culture.Name, string.Format("{0} ({1})", culture.NativeName, culture.Name));
            }
        }
    }
}
