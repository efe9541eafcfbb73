using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using System.Collections.Generic;
using System.Globalization;

namespace CYNOVIK.MonitorAgent.LogicApps.Helpers
{
    /// <summary>
    /// Supplies the lookup values that the configuration form reads as $AutoField.values: the
    /// cultures for the CultureInfo select.
    /// </summary>
    public class LogicAppsStaticValues : IValues
    {
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public LogicAppsStaticValues()
        {
            foreach (var cultureInfo in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                CultureInfoList.Add(cultureInfo.Name, $"{cultureInfo.NativeName} ({cultureInfo.Name})");
            }
        }
    }
}
