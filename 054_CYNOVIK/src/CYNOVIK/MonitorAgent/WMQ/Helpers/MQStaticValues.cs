using System.Collections.Generic;
using System.Globalization;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace CYNOVIK.MonitorAgent.WMQ.Helpers
{
    /// <summary>
    /// The option lists the settings form reads through $AutoField.values; EvaluationType's keys are
    /// the EvaluationType values.
    /// </summary>
    public class MQStaticValues : IValues
    {
        public Dictionary<int, string> EvaluationType = new Dictionary<int, string> { { 0, "None" }, { 1, "Fixed" }, { 2, "Percent" }, { 3, "Comes First" } };
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public MQStaticValues()
        {
            foreach (var elem in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                CultureInfoList.Add(elem.Name, string.Format("{0} ({1})", elem.NativeName, elem.Name));
            }
        }
    }
}
