/*
 * Settings model for a non-event view, pairing its time configuration with monthly intervals and a
 * flag for full-interval evaluation.
 */
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
    public class NonEventView : View
    {
        public NonEventView()
        {
            // The flag starts true, so an instance that never assigns it keeps full-interval
            // evaluation on instead of the bool default of false.
            FullIntervallEvaluationEnabled = true;
        }

        public NonEventTimeConfiguration TimeConfiguration { get; set; }

        public bool FullIntervallEvaluationEnabled { get; set; }

        public List<MonthlyInterval> MonthlyIntervals { get; set; }

    }
}
