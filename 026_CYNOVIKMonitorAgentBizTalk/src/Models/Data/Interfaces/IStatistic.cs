using System;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces
{
    /*holds statistic*/
    public interface IStatistic
    {
        /* time*/
        DateTime LogDateTime
        {
            // Moment the statistic was recorded.
            get; set;
        }

    } // end IStatistic

} // end namespace
