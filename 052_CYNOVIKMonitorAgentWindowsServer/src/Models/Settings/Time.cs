/*
 * Implements ITime with a warning TimeSpan and an error TimeSpan.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces;
using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class Time : ITime
    {
        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
    }
}
