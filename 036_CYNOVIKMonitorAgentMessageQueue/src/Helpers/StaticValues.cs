#region Using Directives

using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using Newtonsoft.Json;

#endregion

namespace CYNOVIK.MonitorAgent.MessageQueue.Helpers
{
    /// <summary>
    /// The static values.
    /// </summary>
    public class StaticValues : IValues
    {
        /// <summary>
        /// The evaluation type.
        /// </summary>
        public Dictionary<int, string> EvaluationType = new Dictionary<int, string>()
        {
            { 0, "None" },
            { 1, "Fixed" },
            { 2, "Percent" },
            { 3, "Which comes first (both)" }
        };


        /// <summary>
        /// The culture info list.
        /// </summary>
        public Dictionary<string, string> CultureInfoList = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticValues"/> class.
        /// </summary>
        public StaticValues()
        {
            // Only specific cultures are listed, so neutral cultures such as "en" are left out and
            // each entry has a region, for example "en-US". Culture names are unique, so Add does
            // not throw on a duplicate key.
            foreach (var culture in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
            {
                // The value shows the native name followed by the key, for example "English
                // (United States) (en-US)".
                this.CultureInfoList.Add(culture.Name, string.Format("{0} ({1})", culture.NativeName, culture.Name));
            }
        }
    }
}
