namespace VALRITO.Models.Generic.Base.SQL.AvailabilityGroups
{
    /// <summary>
    /// One server of an availability group. Role is SQL Server's role_desc ("PRIMARY",
    /// "SECONDARY" or "RESOLVING"); it is empty when the state of the replica is not known here.
    /// </summary>
    public class AvailabilityReplica
    {
        public string ServerName { get; set; }

        public string Role { get; set; }

        public SeedingMode SeedingMode { get; set; }
    }
}
