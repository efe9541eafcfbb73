/*
 * Holds up to four string grouping values for a grouped flow search result, without counts or
 * times.
 */
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.DAL.Log
{
    internal class FlowSearchResultLazyGroupByValues
    {

        public string Value0 { get; set; }

        public string Value1 { get; set; }

        public string Value2 { get; set; }

        public string Value3 { get; set; }
    }
}
