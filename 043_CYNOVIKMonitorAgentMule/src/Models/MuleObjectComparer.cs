namespace CYNOVIK.MonitorAgent.Mule.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Two servers are the same if Name and Address match, ignoring case. Port, credentials and
    /// protocol are not compared, so a change to them counts as an update, not a new server.
    /// </summary>
    public class MuleObjectComparer : IEqualityComparer<MuleObject>
    {
        #region Methods

        public bool Equals(MuleObject x, MuleObject y)
        {
            //Check whether the compared objects reference the same data
            if (System.Object.ReferenceEquals(x, y))
            {
                return true;
            }

            //Check whether any of the compared objects is null
            if (System.Object.ReferenceEquals(x, null) || System.Object.ReferenceEquals(y, null))
            {
                return false;
            }

            //Check whether the Servers' properties are equal
            return string.Compare(x.Name, y.Name, true) == 0 && string.Compare(x.Address, y.Address, true) == 0;
        }

        /// <summary>
        /// This hash ignores case, as Equals does. Names that differ only in case are
        /// equal and land in the same hash bucket.
        /// </summary>
        public int GetHashCode(MuleObject obj)
        {
            return System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(string.Format("{0}{1}", obj.Name, obj.Address));
        }

        #endregion Methods
    }
}
