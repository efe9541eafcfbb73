/*
 * Gives a data record a settable timestamp of when it was logged.
 */
using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces
{
    public interface IStatistic
    {
        DateTime LogDateTime { get; set; }
    }
}
