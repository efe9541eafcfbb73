/*
 * Maps stored integer codes to display labels for SNMP settings, evaluation types, comparison
 * operators, severities and object states, and lists specific cultures by name. The integer tables
 * are fixed initializers, while the culture table starts empty and the constructor fills it, so
 * each instance holds its own copies.
 */
using System.Collections.Generic;
using System.Globalization;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace CYNOVIK.MonitorAgent.DataPower.Helpers
{
    public class MQStaticValues : IValues
    {
        public Dictionary<int, string> FreeEvaluationType = new Dictionary<int, string> { { 0, "None" }, { 1, "Fixed" }, { 2, "Percent" } };
        public Dictionary<int, string> SnmpAuthenticationProtocol = new Dictionary<int, string> { { 0, "None" }, { 1, "MD5" }, { 2, "SHA" } };
        /// <summary>
        /// Keys skip 2 and 3, so reading those codes through the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<int, string> SnmpPrivacyProtocol = new Dictionary<int, string> { { 0, "None" }, { 1, "DES" }, { 4, "AES128" } };
        public Dictionary<int, string> SnmpSecurityLevel = new Dictionary<int, string> { { 0, "noAuthNoPriv" }, { 1, "authNoPriv" }, { 2, "authPriv" } };
        public Dictionary<int, string> SnmpVersionCode = new Dictionary<int, string> { { 0, "v1" }, { 1, "v2" }, { 2, "v2c" }, { 3, "v3" } };
        public Dictionary<int, string> Operator = new Dictionary<int, string> { { 0, "=" }, { 1, "<>" } };
        /// <summary>
        /// Codes run from 1 (Emergency) to 8 (Debug) with no entry for 0, unlike every other
        /// integer table here, which starts at 0.
        /// </summary>
        public Dictionary<int, string> Severity = new Dictionary<int, string>
        {
            { 1, "Emergency" },
            { 2, "Alert" },
            { 3, "Critical" },
            { 4, "Error" },
            { 5, "Warning" },
            { 6, "Notice" },
            { 7, "Information" },
            { 8, "Debug" }
        };
        public Dictionary<int, string> OpState = new Dictionary<int, string> { { 0, "-" }, { 1, "Up" }, { 2, "Down" } };
        public Dictionary<int, string> AdminState = new Dictionary<int, string> { { 0, "-" }, { 1, "Enabled" }, { 2, "Disabled" } };
        public Dictionary<int, string> ConfigState = new Dictionary<int, string> { { 0, "-" }, { 1, "Invalid" }, { 2, "Saved" }, { 3, "New" }, { 4, "Modified" }, { 5, "Deleted" }, { 6, "External" } };
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public MQStaticValues()
        {
            foreach (var elem in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                // Each value is the native name followed by the code in parentheses. The cultures
                // come from the runtime's culture data, so the contents vary by platform, and Add
                // throws if a name repeats.
                CultureInfoList.Add(elem.Name, string.Format("{0} ({1})", elem.NativeName, elem.Name));
            }
        }
    }
}
