using System;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	/// <summary>
	/// The constructor and state of the metrics work item: it archives the instance and throttling
	/// history into the metrics and saves them to the metrics file every two minutes (_lastSave).
	/// </summary>
	public partial class MetricsWorkerItem
	{
		private SourceManager _sourceManager;
		private DateTime _lastSave = DateTime.UtcNow;

		internal MetricsWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
		{
			WorkItemName = "BizTalk (MetricsWorker)";

			_sourceManager = sourceManager;
		}
	}
}
