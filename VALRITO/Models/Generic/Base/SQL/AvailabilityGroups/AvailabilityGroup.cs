using System.Collections.Generic;

namespace VALRITO.Models.Generic.Base.SQL.AvailabilityGroups
{
    /// <summary>
    /// An Always On availability group and the servers that hold a replica of it.
    /// </summary>
    public class AvailabilityGroup
    {
        public string Name { get; set; }

        public List<AvailabilityReplica> Replicas { get; set; } = new List<AvailabilityReplica>();
    }
}
