/*
 * Holds an environment name and the settings XML text as one pair.
 */
namespace CYNOVIK.MonitorAgent.MSMQ.Models
{
    using System;

    public class SettingsModel
    {
        public string Environment { get; set; }

        public string Settings { get; set; }
    }
}
