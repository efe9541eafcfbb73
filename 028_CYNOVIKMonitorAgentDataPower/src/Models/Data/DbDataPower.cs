using System;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// A row of the agent database's DataPowers table.
    /// </summary>
    public class DbDataPower
    {
        public Guid DataPowerId { get; set; }
        public string Name { get; set; }
        public DateTimeOffset LastConnected { get; set; }
        public string Serial { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
        public DateTime? BuildDate { get; set; }
    }
}
