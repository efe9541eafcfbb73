/*
 * A statistic sample stamped with the time it was logged.
 */
using System;

namespace CYNOVIK.MonitorAgent.WebServices.Models.Data.Interfaces
{
    public interface IStatistic
    {
        DateTime LogDateTime { get; set; }
    }
}
