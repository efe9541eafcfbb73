/*
 * Formats a date using the culture named in settings, and falls back to the current thread culture
 * when that name is null or is not a valid culture.
 */
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Settings;
using System;

namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Helper
{
    public class SourceHelper
    {
        internal static string GetCultureDateTimeFormat(string settingsCultureInfo, DateTime dateTime)
        {
            var currentCultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                currentCultureInfo = new System.Globalization.CultureInfo(settingsCultureInfo);
            }
            catch
            {
            }
            // No format string is passed, so the culture's default general date and time pattern
            // is used.
            return dateTime.ToString(currentCultureInfo.DateTimeFormat);
        }
    }
}
