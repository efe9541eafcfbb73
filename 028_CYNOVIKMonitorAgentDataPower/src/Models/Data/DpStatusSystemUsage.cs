/*
 * Holds one appliance's system usage sample, identified by DataPowerId, with the SNMP object
 * identifiers for its interval, load and work-list values.
 */
using System;
using Lextm.SharpSnmpLib;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// The appliance's system usage (load in percent).
    /// </summary>
    public class DpStatusSystemUsage
    {
        public Guid DataPowerId { get; set; }
        public int Interval { get; set; }
        public int Load { get; set; }
        public int WorkList { get; set; }

        /// <summary>
        /// Each value appends its own number to the group's dotted text, e.g. Load is the status
        /// root followed by .3.2.
        /// </summary>
        public static readonly ObjectIdentifier OID = new ObjectIdentifier(DpStatus.Root + ".3");
        public static readonly ObjectIdentifier OID_Interval = new ObjectIdentifier(OID + ".1");
        public static readonly ObjectIdentifier OID_Load = new ObjectIdentifier(OID + ".2");
        public static readonly ObjectIdentifier OID_WorkList = new ObjectIdentifier(OID + ".3");
    }
}
