/*
 * Supplies lookup lists for select fields in the service settings. One is a fixed map from each
 * LicenseEvaluationType enum value, as an int, to its display name. The other is a culture list
 * filled in the constructor.
 */
using System.Collections.Generic;

using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using System.Globalization;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    /// <summary>
    /// Contains select values for the ServiceSettings class
    /// </summary>
    public class LogFileEventsStaticValues: IValues
    {
        /// <summary>
        /// License evaluation types for select values
        /// </summary>
        public Dictionary<int, string> LicenseEvaluationType = new Dictionary<int, string>()
        {
            { (int) Models.LicenseEvaluationType.None, "None" },
            { (int) Models.LicenseEvaluationType.Used, "Used" },
            { (int) Models.LicenseEvaluationType.Free, "Free" }
        };

        /// <summary>
        /// Keyed by culture name, with values such as "NativeName (en-US)" for the key "en-US".
        /// </summary>
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public LogFileEventsStaticValues()
        {
            // The list covers every specific culture the runtime reports, and Add would throw if a
            // name came up twice.
            foreach (CultureInfo item in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                CultureInfoList.Add(item.Name, string.Format("{0} ({1})", item.NativeName, item.Name));
            }
        }
    }
}
