using System.Collections.Generic;
using System.Globalization;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    /// <summary>
    /// The select options of the configuration form ($AutoField.values): the command types a SQL
    /// statement runs as (System.Data.CommandType), the size evaluation types and the cultures.
    /// </summary>
    public class SqlStaticValues : IValues
    {
        public Dictionary<int, string> ExecuteCommands = new Dictionary<int, string>
        {
            { 1, "Text" },
            { 4, "Stored Procedure" }
        };

        public Dictionary<int, string> SizeEvaluationType = new Dictionary<int, string>
        {
            { 0, "Percent" },
            { 1, "Megabyte" }
        };

        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        public SqlStaticValues()
        {
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                CultureInfoList[culture.Name] = string.Format("{0} ({1})", culture.NativeName, culture.Name);
            }
        }
    }
}
