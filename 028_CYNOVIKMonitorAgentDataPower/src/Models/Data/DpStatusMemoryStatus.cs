/*
 * Holds one reading of the appliance's memory status, with the OIDs of its eight columns under
 * status group .5. Usage is the percentage at column .1, and the other seven columns are amounts
 * in kilobytes.
 */
using System;
using Lextm.SharpSnmpLib;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// The appliance's memory (kilobytes; usage in percent).
    /// </summary>
    public class DpStatusMemoryStatus
    {
        /// <summary>
        /// DataPowerId has no column OID of its own, so it is set from outside the SNMP values.
        /// </summary>
        public Guid DataPowerId { get; set; }
        public long Usage { get; set; }
        public long TotalMemory { get; set; }
        public long UsedMemory { get; set; }
        public long FreeMemory { get; set; }
        public long ReqMemory { get; set; }
        public long StatusHoldMemory { get; set; }
        public long ReservedMemory { get; set; }
        public long InstalledMemory { get; set; }

        /// <summary>
        /// Declared above the column OIDs because static fields initialise in text order and each
        /// column OID is built from this one.
        /// </summary>
        public static readonly ObjectIdentifier OID = new ObjectIdentifier(DpStatus.Root + ".5");
        public static readonly ObjectIdentifier OID_Usage = new ObjectIdentifier(OID + ".1");
        public static readonly ObjectIdentifier OID_TotalMemory = new ObjectIdentifier(OID + ".2");
        public static readonly ObjectIdentifier OID_UsedMemory = new ObjectIdentifier(OID + ".3");
        public static readonly ObjectIdentifier OID_FreeMemory = new ObjectIdentifier(OID + ".4");
        public static readonly ObjectIdentifier OID_ReqMemory = new ObjectIdentifier(OID + ".5");
        public static readonly ObjectIdentifier OID_StatusHoldMemory = new ObjectIdentifier(OID + ".6");
        public static readonly ObjectIdentifier OID_ReservedMemory = new ObjectIdentifier(OID + ".7");
        /// <summary>
        /// Column .8 is the last one used; a ninth column would still fit, but a tenth (.10) would
        /// print one digit longer than the rest and break the equal length that DpStatus requires.
        /// </summary>
        public static readonly ObjectIdentifier OID_InstalledMemory = new ObjectIdentifier(OID + ".8");
    }
}
