/*
 * Fills two lookup tables for the select fields of the configuration form. Every specific culture
 * is keyed by its name and shown as its native name followed by the name. Each IncludeFileByTime
 * value is keyed by its integer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Helpers
{
    /// <summary>
    /// Select values of the configuration form (RemoteConfigJsonHelper).
    /// </summary>
    public class LogFileEventsStaticValues : IValues
    {
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public Dictionary<int, string> IncludeFileByTime = new Dictionary<int, string>();

        public LogFileEventsStaticValues()
        {
            foreach (CultureInfo item in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                CultureInfoList.Add(item.Name, string.Format("{0} ({1})", item.NativeName, item.Name));
            }

            // The keys are the enum's integer values, so the form stores numbers rather than enum
            // names.
            foreach (Models.Settings.IncludeFileByTime value in Enum.GetValues(typeof(Models.Settings.IncludeFileByTime)))
            {
                IncludeFileByTime.Add((int)value, value.ToString());
            }
        }
    }
}
