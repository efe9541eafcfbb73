/*
 * Adds a warning time span and an error time span to the inherited warning and error counts.
 */
using System;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base
{
    public class CountAndTimeSpanThreshold : CountThreshold, ICountAndTimeSpanThreshold
    {
        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
    }
}
