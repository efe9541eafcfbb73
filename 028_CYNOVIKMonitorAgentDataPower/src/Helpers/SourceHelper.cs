/*
 * Formats a date with the date patterns of the culture named in settings, keeping the current
 * culture when that name cannot be turned into a CultureInfo.
 */
using System;
using System.Globalization;

namespace CYNOVIK.MonitorAgent.DataPower.Helpers
{
    public class SourceHelper
    {
        public static string GetCultureDateTimeFormat(string settingsCultureInfo, DateTime dateTime)
        {
            CultureInfo cul = CultureInfo.CurrentCulture;
            try
            {
                cul = new CultureInfo(settingsCultureInfo);
            }
            catch
            {
                ; //default to the current culture
            }

            return dateTime.ToString(cul.DateTimeFormat);
        }
    }
}
