/*
 * Fields shared by exported actors, contracts, integrations and services. The converters build
 * names as "baselineId - name" and descriptions as summary, then description.
 */
using System.Collections.Generic;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config.Interfaces
{
    public abstract class landscapeBase
    {
        public string baselineId { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string summary { get; set; }

        public List<customMetaData> customMetaData { get; set; }
        public List<attachment> attachments { get; set; }
    }
}
