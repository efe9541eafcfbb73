/*
 * Builds the column OIDs of the object status table, one field per column, each from the table OID
 * plus entry 1 and the column number, 1 through 7.
 */
using Lextm.SharpSnmpLib;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// The columns of the object status table; a row's instance follows the column's OID.
    /// </summary>
    public static class dpStatusObjectStatusEntries
    {
        /// <summary>
        /// The column number is the final sub-identifier: the class column ends in .1.1 and the
        /// configuration state column in .1.7, all under the same table OID.
        /// </summary>
        public static readonly ObjectIdentifier OID_dpStatusObjectStatusClass = new ObjectIdentifier(DpObjectStatus.OID + ".1.1");
        public static readonly ObjectIdentifier OID_dpStatusObjectStatusOpState = new ObjectIdentifier(DpObjectStatus.OID + ".1.2");
        public static readonly ObjectIdentifier OID_dpStatusObjectStatusAdminState = new ObjectIdentifier(DpObjectStatus.OID + ".1.3");
        public static readonly ObjectIdentifier OID_dpStatusObjectStatusName = new ObjectIdentifier(DpObjectStatus.OID + ".1.4");
        public static readonly ObjectIdentifier OID_dpStatusObjectStatusEventCode = new ObjectIdentifier(DpObjectStatus.OID + ".1.5");
        public static readonly ObjectIdentifier OID_dpStatusObjectStatusErrorCode = new ObjectIdentifier(DpObjectStatus.OID + ".1.6");
        public static readonly ObjectIdentifier OID_dpStatusObjectStatusConfigState = new ObjectIdentifier(DpObjectStatus.OID + ".1.7");
    }
}
