// Stand-in for Microsoft.BizTalk.Operations.BizTalkOperations (BizTalk Server's operations API, not served by any registry).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.BizTalk.ExplorerOM;

namespace Microsoft.BizTalk.Operations
{
    /// <summary>
    /// Operations on the message box of one group. The instances live in instances.json of the group
    /// folder: terminating removes an instance, resuming puts a resumable suspended one back to
    /// ready-to-run; both answer Failed for an instance that is not there or cannot be resumed.
    /// </summary>
    public class BizTalkOperations : IDisposable
    {
        private const string InstancesFile = "instances.json";

        public BizTalkOperations(string mgmtDbServer, string mgmtDbName)
        {
        }

        public IEnumerable GetServiceInstances()
        {
            return GroupFolder.Read<List<MessageBoxServiceInstance>>(InstancesFile);
        }

        public CompletionStatus TerminateInstance(Guid instanceId)
        {
            var instances = GroupFolder.Read<List<MessageBoxServiceInstance>>(InstancesFile);
            if (instances.RemoveAll(i => i.ID == instanceId) == 0)
            {
                return CompletionStatus.Failed;
            }
            GroupFolder.Write(InstancesFile, instances);
            return CompletionStatus.Succeeded;
        }

        public CompletionStatus ResumeInstance(Guid instanceId)
        {
            var instances = GroupFolder.Read<List<MessageBoxServiceInstance>>(InstancesFile);
            var instance = instances.FirstOrDefault(i => i.ID == instanceId && i.InstanceStatus == InstanceStatus.SuspendedResumable);
            if (instance == null)
            {
                return CompletionStatus.Failed;
            }
            instance.InstanceStatus = InstanceStatus.ReadyToRun;
            GroupFolder.Write(InstancesFile, instances);
            return CompletionStatus.Succeeded;
        }

        public void Dispose()
        {
        }
    }
}
