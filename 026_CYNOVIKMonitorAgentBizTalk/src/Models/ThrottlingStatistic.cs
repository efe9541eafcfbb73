/*
 * Samples a host's throttling counters into one record for the metrics history. The list
 * constructor picks each of the four counters by name and takes one NextValue sample from it. The
 * parameterless constructor sets nothing, so every value stays 0 until it is assigned. Neither
 * constructor sets LogDateTime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// One reading of a host's "BizTalk:Message Agent" throttling counters. A counter that was not
    /// read stays NaN, which the metrics leave out of their summaries.
    /// </summary>
    public class ThrottlingStatistic : IStatistic
    {
        public ThrottlingStatistic()
        {
        }

        public ThrottlingStatistic(List<PerformanceCounter> counters)
        {
            // Each Read call samples its counter separately, so the four values come from four
            // slightly different moments.
            MessageDeliveryThrottlingState = Read(counters, PerformanceCounterNames.MESSAGE_DELIVERY_THROTTLING_STATE);
            MessageDeliveryThrottlingStateDuration = Read(counters, PerformanceCounterNames.MESSAGE_DELIVERY_THROTTLING_STATE_DURATION);
            MessagePublishingThrottlingState = Read(counters, PerformanceCounterNames.MESSAGE_PUBLISHING_THROTTLING_STATE);
            MessagePublishingThrottlingStateDuration = Read(counters, PerformanceCounterNames.MESSAGE_PUBLISHING_THROTTLING_STATE_DURATION);
        }

        /// <summary>
        /// Takes the first counter whose CounterName matches exactly, so with a duplicate name only
        /// the first is read. A name that is absent gives NaN and no counter is sampled.
        /// </summary>
        private static double Read(List<PerformanceCounter> counters, string counterName)
        {
            var counter = counters.FirstOrDefault(c => c.CounterName == counterName);
            return counter == null ? double.NaN : counter.NextValue();
        }

        public DateTime LogDateTime { get; set; }
        public double MessageDeliveryThrottlingState { get; set; }
        public double MessageDeliveryThrottlingStateDuration { get; set; }
        public double MessagePublishingThrottlingState { get; set; }
        public double MessagePublishingThrottlingStateDuration { get; set; }
    }
}
