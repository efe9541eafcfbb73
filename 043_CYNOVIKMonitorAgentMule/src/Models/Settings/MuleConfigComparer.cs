namespace CYNOVIK.MonitorAgent.Mule.Models.Settings
{
   
    using System.Collections.Generic;
    using VALRITO.Libraries.Common.Generic;

    /// <summary>
    /// Settings entries match on Name and Address, ignoring case, the same rule MuleObjectComparer
    /// uses.
    /// </summary>
    public class MuleConfigComparer : IEqualityComparer<MuleConfig>
    {
        #region Methods

        public bool Equals(MuleConfig x, MuleConfig y)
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

            //Check whether the mule's properties are equal
            return Strings.Compare(x.Name, y.Name, true) && Strings.Compare(x.Address, y.Address, true);
        }

        /// <summary>
        /// A plain concatenation, so "ab"+"c" and "a"+"bc" hash the same. That only adds a
        /// collision; Equals still tells them apart.
        /// </summary>
        public int GetHashCode(MuleConfig obj)
        {
            return System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(string.Format("{0}{1}", obj.Name, obj.Address));
        }

        #endregion Methods
    }
}
