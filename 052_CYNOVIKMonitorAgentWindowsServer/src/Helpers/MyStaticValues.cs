/*
 * Exposes fixed lookup values through IValues: a code-to-label map for free evaluation types and a
 * map from every specific culture's name to a label pairing its native name with that name.
 */
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using System.Collections.Generic;
using System.Globalization;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    public class MyStaticValues : IValues
    {
        public Dictionary<int, string> FreeEvaluationType = new Dictionary<int, string>
            {
                { 0, "None" },
                { 1, "Fixed" },
                { 2, "Percent" }
            };
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public MyStaticValues()
        {
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                // The label has the form "NativeName (Name)", e.g. "Deutsch (Deutschland)
                // (de-DE)"; Dictionary.Add throws if a name repeats.
                CultureInfoList.Add(culture.Name, string.Format("{0} ({1})", culture.NativeName, culture.Name));
            }
        }
    }
}
