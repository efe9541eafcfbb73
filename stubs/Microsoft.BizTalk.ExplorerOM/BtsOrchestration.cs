// Stand-in for Microsoft.BizTalk.ExplorerOM.BtsOrchestration (BizTalk Server's catalog object model, not served by any registry).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    public class BtsOrchestration : Artifact
    {
        public Guid Id { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string AssemblyQualifiedName { get; set; }
        public OrchestrationStatus Status { get; set; }
        public OrchestrationTrackingTypes Tracking { get; set; }
        public bool AutoResumeSuspendedInstances { get; set; }
        public bool AutoSuspendRunningInstances { get; set; }
        public bool AutoTerminateInstances { get; set; }

        /// <summary>The host the orchestration is bound to, by name; none when unbound.</summary>
        public string HostName { get; set; }

        public List<Role> ImplementedRoles { get; set; }
        public List<Role> UsedRoles { get; set; }
        public List<OrchestrationPort> Ports { get; set; }

        [JsonIgnore] public Host Host => HostName == null ? null : new Host { Name = HostName };
    }
}
