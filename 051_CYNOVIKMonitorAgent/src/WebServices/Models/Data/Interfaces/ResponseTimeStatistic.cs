namespace CYNOVIK.MonitorAgent.WebServices.Models.Data.Interfaces
{
    using System;

    /// <summary>
    /// The base class for statistics based on Response Time
    /// </summary>
    public abstract class ResponseTimeStatistic : IStatistic
    {
        /// <summary>
        /// Gets or sets the log date and time of the statistic
        /// </summary>
        public DateTime LogDateTime { get; set; }
    }
}
