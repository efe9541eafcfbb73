/*
 * Holds the appliance's serial, firmware version, build and build date, with the OIDs of those
 * four columns under status group .2. It carries no DataPowerId, and its four values match the
 * DbDataPower properties of the same names.
 */
using System;
using Lextm.SharpSnmpLib;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// The appliance's firmware (the status group and its columns).
    /// </summary>
    public class DpStatusFirmwareVersion2
    {
        public string Serial { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
        /// <summary>
        /// BuildDate is nullable, so a reading can lack a date.
        /// </summary>
        public DateTime? BuildDate { get; set; }

        public static readonly ObjectIdentifier OID = new ObjectIdentifier(DpStatus.Root + ".2");
        public static readonly ObjectIdentifier OID_Serial = new ObjectIdentifier(OID + ".1");
        public static readonly ObjectIdentifier OID_Version = new ObjectIdentifier(OID + ".2");
        public static readonly ObjectIdentifier OID_Build = new ObjectIdentifier(OID + ".3");
        public static readonly ObjectIdentifier OID_BuildDate = new ObjectIdentifier(OID + ".4");
    }
}
