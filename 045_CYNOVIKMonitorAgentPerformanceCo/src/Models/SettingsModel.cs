/*
 * Holds the environment name and raw settings text that the configuration endpoints exchange.
 */
using System;

namespace CYNOVIK.MonitorAgent.PerformanceCounter.Models
{
    public class SettingsModel
    {
        public string Environment { get; set; }
        public string Settings { get; set; }
    }
}
