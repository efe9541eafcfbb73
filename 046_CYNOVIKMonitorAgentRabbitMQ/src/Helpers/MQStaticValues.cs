using System.Collections.Generic;
using System.Globalization;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Helpers
{
    /// <summary>
    /// The option lists the settings form reads through $AutoField.values; keys are the
    /// EvaluationType values. Disk limits are MB only, so its list has no Percent.
    /// </summary>
    public class MQStaticValues : IValues
    {
        public Dictionary<int, string> EvaluationType = new Dictionary<int, string> { { 0, "None" }, { 1, "Fixed" }, { 2, "Percent" }, { 3, "Comes First" } };
        public Dictionary<int, string> FreeDiskEvaluationType = new Dictionary<int, string> { { 0, "None" }, { 1, "Fixed" } };
        public Dictionary<int, string> FreeMemoryEvaluationType = new Dictionary<int, string> { { 0, "None" }, { 1, "Fixed" }, { 2, "Percent" } };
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
