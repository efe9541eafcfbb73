using System;
using Lextm.SharpSnmpLib;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// A row of the appliance's object status table (one service or object and its states).
    /// </summary>
    public class DpObjectStatus
    {
        public Guid? ObjectStatusId { get; set; }
        public Guid DataPowerId { get; set; }
        public string Instance { get; set; }
        public DpStatusObjectStatusClass Class { get; set; }
        public DpStatusObjectStatusOpState OpState { get; set; }
        public DpStatusObjectStatusAdminState AdminState { get; set; }
        public string Name { get; set; }
        public string EventCode { get; set; }
        public string ErrorCode { get; set; }
        public DpObjectStatusConfigState ConfigState { get; set; }
        public string Domain { get; set; }
        public string Node { get; set; }

        /// <summary>The object status table (see DpStatus for the numbering).</summary>
        public static readonly ObjectIdentifier OID = new ObjectIdentifier(DpStatus.Root + ".8");
    }
}
