/*
 * Keeps the settings, the source manager and the BizTalk performance counter set as private fields
 * of the partial work item class.
 */
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	/// <summary>The state the work item's constructor keeps.</summary>
	public partial class BizTalkPerformanceCountersWorkerItem
	{
		private ExtendedServiceSettings _settings;
		private SourceManager _sourceManager;
		private BizTalkPerformanceCounters _performanceCounters;
	}
}
