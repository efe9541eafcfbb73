/*
 * Supplies lookup tables that map integer keys to display labels for form select fields.
 */
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using CYNOVIK.Libraries.Model.Api.v4.FlowSearch;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
    public class NonEventsStaticValues : IValues
    {
        /// <summary>
        /// Keys follow System.DayOfWeek numbering, so Sunday is 0 even though it is listed last for
        /// display.
        /// </summary>
        public Dictionary<int, string> DayOfWeek = new Dictionary<int, string>(){
            {1, "Monday"},
            {2, "Tuesday"},
            {3, "Wednesday"},
            {4, "Thursday"},
            {5, "Friday"},
            {6, "Saturday"},
            {0, "Sunday"}
        };

        /// <summary>
        /// Keys match the numeric values of PartialIntervalType: Default 0, Floating 1,
        /// FloatingMultipleDays 2.
        /// </summary>
        public Dictionary<int, string> PartialIntervalType = new Dictionary<int, string>() {
            {0, "Default (evaluate whole interval)"},
            {1, "Floating"},
            {2, "Floating multiple days"},
        };
    }
}
