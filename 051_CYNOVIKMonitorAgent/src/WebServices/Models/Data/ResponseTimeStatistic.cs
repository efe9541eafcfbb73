namespace CYNOVIK.MonitorAgent.WebServices.Models.Data
{
    using System;

    /// <summary>
    /// The class for statistics based on Response Time
    /// </summary>
    public class ResponseTimeStatistic : Data.Interfaces.ResponseTimeStatistic
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseTimeStatistic"/> class.
        /// </summary>
        public ResponseTimeStatistic()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseTimeStatistic"/> class.
        /// </summary>
        /// <param name="milliseconds">The response time in milliseconds</param>
        public ResponseTimeStatistic(double milliseconds)
        {
            // The time is stamped in UTC when the measurement is made, not when it is later stored
            // or read.
            this.LogDateTime = DateTime.UtcNow;
            // The value is kept as given; negative or NaN values are only screened out when
            // charted.
            this.Milliseconds = milliseconds;
        }

        /// <summary>
        /// Gets or sets the reponse time of the service call in milliseconds
        /// </summary>
        public double Milliseconds { get; set; }
    }
}
