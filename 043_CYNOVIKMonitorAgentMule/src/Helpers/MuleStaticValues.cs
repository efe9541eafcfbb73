/*
 * Provides the value lists that the remote configuration form reads, chiefly the culture list
 * behind the CultureInfo select.
 */
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using System.Collections.Generic;
using System.Globalization;

namespace CYNOVIK.MonitorAgent.Mule.Helpers
{
    public class MuleStaticValues : IValues
    {
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public MuleStaticValues()
        {
            foreach (var cultureInfo in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                // The key is the culture name and the value its native name followed by that key,
                // for example "en-US" maps to its native name plus " (en-US)".
                CultureInfoList.Add(cultureInfo.Name, $"{cultureInfo.NativeName} ({cultureInfo.Name})");
            }
        }
    }
}
