/*
 * Declares the queries a connector implements to describe the monitored system. Applications come
 * back keyed by an integer; ports, locations, groups and orchestrations come back as Resource
 * lists, alongside the services and the group information.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Connectors.Interfaces
{
	public interface EvsaVelTalkConnector
	{
		Dictionary<int, Application> GetApplicationResources();
		List<Resource> GetSendPortResources();
		List<Resource> GetReceiveLocationResources();
		List<Resource> GetSendPortGroups();
		List<Resource> GetOrchestrationResources();
		List<BizTalkService> GetServices();
		BizTalkGroup GetGroupInformation();
	}
}
