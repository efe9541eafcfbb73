using System.Collections.Generic;
using System.Linq;

namespace VALRITO.Models.Generic.Base.SQL.AvailabilityGroups
{
    /// <summary>
    /// An Always On availability group and the servers that hold a replica of it.
    /// </summary>
    public class AvailabilityGroup
    {
        public string Name { get; set; }

        public List<AvailabilityReplica> Replicas { get; set; } = new List<AvailabilityReplica>();

        public AvailabilityReplica GetPrimaryReplica()
        {
            return Replicas.FirstOrDefault(r => r.Role == "PRIMARY");
        }

        public List<AvailabilityReplica> GetSecondaryReplicas()
        {
            return Replicas.Where(r => r.Role == "SECONDARY").ToList();
        }
    }
}
