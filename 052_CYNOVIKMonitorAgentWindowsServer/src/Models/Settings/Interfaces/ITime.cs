/*
 * Holds two durations, one for warning and one for error.
 */
using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces
{
    public interface ITime
    {
        TimeSpan WarningTimeSpan { get; set; }
        TimeSpan ErrorTimeSpan { get; set; }
    }
}
