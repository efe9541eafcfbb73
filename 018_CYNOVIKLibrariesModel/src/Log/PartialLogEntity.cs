using CYNOVIK.Libraries.Model.Log.Interfaces;
using CYNOVIK.Libraries.Model.Log.Types;
using System;

namespace CYNOVIK.Libraries.Model.Log
{
    public class EventComparer : System.Collections.Generic.IEqualityComparer<Event>
    {
        /// <summary>
        /// Two events count as equal when both are null, the same reference, or share EventId.
        /// </summary>
        public bool Equals(Event x, Event y)
        {
            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y))
                return true;

            //Check whether any of the compared objects is null.
            if (x == null || y == null)
                return false;

            //Check whether the EventId's are equal.
            return x.EventId == y.EventId;
        }

        /// <summary>
        /// Hash uses only EventId to match Equals; a null argument throws here.
        /// </summary>
        public int GetHashCode(Event obj)
        {
            return obj.EventId.GetHashCode();
        }
    }

    /// <summary>
    /// Instances of this class represents underlying records in the search ui tables that need to be deleted ongoing. 
    /// These records is results from the summarize-feature (aggregation) to be used when executing search queries.
    /// </summary>
    public class SearchFieldValue
    {
        public Guid SearchFieldValueId { get; set; }
        public int SearchFieldId { get; set; }
        public string Value { get; set; }

        #region Additional properties used outside the class
        /// <summary>
        /// Name and SearchField are filled by callers and are not part of the stored record.
        /// </summary>
        public string Name { get; set; }
        public Config.SearchField SearchField { get; set; }
        #endregion
    }
}
