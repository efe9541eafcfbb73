/*
 * Contract for reading BizTalk applications, keyed by numeric id, and lists of monitored resources
 * such as ports and orchestrations.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Contracts
{
    public interface EvsaVelTalkConnector
    {
        Dictionary<int, Application> GetApplications();
        List<Resource> GetSendPorts();

        List<Resource> GetReceiveLocations();

        List<Resource> GetSendPortGroups();
        List<Resource> GetOrchestrations();

    }
}
