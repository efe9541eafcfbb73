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
        public uint FreeEncrypted { get; set; }
        public uint TotalEncrypted { get; set; }
        public uint FreeTemporary { get; set; }
        public uint TotalTemporary { get; set; }
        public uint FreeInternal { get; set; }
        public uint TotalInternal { get; set; }

        public static readonly ObjectIdentifier OID = new ObjectIdentifier(DpStatus.Root + ".6");
        public static readonly ObjectIdentifier OID_FreeEncrypted = new ObjectIdentifier(OID + ".1");
        public static readonly ObjectIdentifier OID_TotalEncrypted = new ObjectIdentifier(OID + ".2");
        public static readonly ObjectIdentifier OID_FreeTemporary = new ObjectIdentifier(OID + ".3");
        public static readonly ObjectIdentifier OID_TotalTemporary = new ObjectIdentifier(OID + ".4");
        public static readonly ObjectIdentifier OID_FreeInternal = new ObjectIdentifier(OID + ".5");
        public static readonly ObjectIdentifier OID_TotalInternal = new ObjectIdentifier(OID + ".6");
    }
}
