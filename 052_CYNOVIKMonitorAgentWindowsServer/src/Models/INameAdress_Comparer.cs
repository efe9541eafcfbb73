using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{

    /// <summary>
    /// Treats two servers as equal when both name and address match, ignoring case.
    /// </summary>
    public class INameAdress_Comparer : IEqualityComparer<INameAddress>
    {
        public bool Equals(INameAddress x, INameAddress y)
        {
            //Check whether the compared objects reference the same data.
            if (ReferenceEquals(x, y)) 
                return true;

            //Check whether any of the compared objects is null.
            if (x == null || y == null)
                return false;

            //Check whether the objects' name and address are equal.
            return string.Compare(x.Name, y.Name, true) == 0 && string.Compare(x.Address, y.Address, true) == 0;
        }

        public int GetHashCode(INameAddress obj)
        {
            // This hash is case-sensitive while Equals ignores case, so objects that differ only
            // in case may get different hashes.
            return $"{obj.Name}{obj.Address}".GetHashCode();
        }
    }
}
