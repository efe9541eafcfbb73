/*
 * Holds one reading of the free and total sizes of the appliance's encrypted, temporary and
 * internal file systems, with the OIDs of its six columns under status group .6. DataPowerId has
 * no column OID, so it does not come from the SNMP values.
 */
using System;
using Lextm.SharpSnmpLib;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// The appliance's file systems (megabytes).
    /// </summary>
    public class DpStatusFilesystemStatus
    {
        public Guid DataPowerId { get; set; }
        public long FreeEncrypted { get; set; }
        public long TotalEncrypted { get; set; }
        public long FreeTemporary { get; set; }
        public long TotalTemporary { get; set; }
        public long FreeInternal { get; set; }
        public long TotalInternal { get; set; }

        /// <summary>
        /// OID must stay declared above the column fields. Static initialisers run in text order,
        /// and while OID is still null, OID + ".1" yields just ".1".
        /// </summary>
        public static readonly ObjectIdentifier OID = new ObjectIdentifier(DpStatus.Root + ".6");
        public static readonly ObjectIdentifier OID_FreeEncrypted = new ObjectIdentifier(OID + ".1");
        public static readonly ObjectIdentifier OID_TotalEncrypted = new ObjectIdentifier(OID + ".2");
        public static readonly ObjectIdentifier OID_FreeTemporary = new ObjectIdentifier(OID + ".3");
        public static readonly ObjectIdentifier OID_TotalTemporary = new ObjectIdentifier(OID + ".4");
        public static readonly ObjectIdentifier OID_FreeInternal = new ObjectIdentifier(OID + ".5");
        /// <summary>
        /// The columns run from .1 to .6, each a single digit, so every column OID has the same
        /// length, as DpStatus requires.
        /// </summary>
        public static readonly ObjectIdentifier OID_TotalInternal = new ObjectIdentifier(OID + ".6");
    }
}
