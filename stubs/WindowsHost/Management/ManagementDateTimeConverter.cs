// Stand-in for System.Management.ManagementDateTimeConverter (WMI, Windows only): the DMTF
// date "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes from UTC).
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }

        public static string ToDmtfDateTime(DateTime date)
        {
            // Always writes UTC with +000, where the real converter writes local time and its
            // offset.
            return date.ToUniversalTime().ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
        }
    }
}
