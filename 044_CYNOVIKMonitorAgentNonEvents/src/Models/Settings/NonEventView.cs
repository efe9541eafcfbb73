/*
 * Non-event view settings: a time configuration, a full-interval evaluation switch and monthly
 * intervals.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class NonEventView : BaseView
	{
		public NonEventView()
		{
			// Full-interval evaluation is on by default for every new view.
			FullIntervallEvaluationEnabled = true;
		}

		public NonEventTimeConfiguration TimeConfiguration { get; set; }
		public bool FullIntervallEvaluationEnabled { get; set; }
		public List<MonthlyInterval> MonthlyIntervals { get; set; }
	}
}
