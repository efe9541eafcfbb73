using System;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Interfaces
{
    /* These elements have these */
    public interface ICountAndTimeSpanThreshold : ICountThreshold
    {
        ///* warning timespan threshold */
        TimeSpan WarningTimeSpan
        {
            // Age at which waiting work raises a warning.
            get; set;
        }

        ///* error timespan threshold*/
        TimeSpan ErrorTimeSpan
        {
            // Age at which waiting work raises an error.
            get; set;
        }

    } // end ICountAndTimeSpanThreshold

} // end namespace
