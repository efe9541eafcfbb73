namespace CYNOVIK.MonitorAgent.WebServices.Models.Interfaces
{
    using Newtonsoft.Json;

    using System.Collections.Generic;

    /// <summary>
    /// The name uri comparer class.
    /// </summary>
    public class INameUri_Comparer : IEqualityComparer<INameUri>
    {
        /// <summary>
        /// The equals method for comparison
        /// </summary>
        /// <param name="x">The NameUri object to test against</param>
        /// <param name="y">The NameUri object to test</param>
        /// <returns>Wether or not equals</returns>
        public bool Equals(INameUri x, INameUri y)
        {
            // The same instance, or both null, counts as equal without looking at the fields.
            if (object.ReferenceEquals(x, y))
                return true;
            // Exactly one null is never equal to anything.
            if (x == null || y == null)
                return false;

            return string.Compare(x.Name, y.Name, true) == 0 && 
                string.Compare(x.Uri, y.Uri, true) == 0;
        }

        /// <summary>
        /// Function to get the hash code for the object
        /// </summary>
        /// <param name="obj">The NameUri object</param>
        /// <returns>The hash code</returns>
        public int GetHashCode(INameUri obj)
        {
            System.StringComparer comparer = System.StringComparer.CurrentCultureIgnoreCase;
            return unchecked(comparer.GetHashCode(obj.Name ?? string.Empty) * 31 +
                comparer.GetHashCode(obj.Uri ?? string.Empty));
        }
    }
}
