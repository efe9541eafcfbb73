namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings
{
    /// <summary>
    /// Describes how a log line is recognised; LineContains and MatchDate are required, the rest
    /// optional.
    /// </summary>
    public class RegexMatch
    {
        /// <summary>
        /// String, required
        /// </summary>
        public string LineContains { get; set; }

        /// <summary>
        /// String, required
        /// </summary>
        public string MatchDate { get; set; }

        /// <summary>
        /// String, optional
        /// </summary>
        public string MatchDateGroups { get; set; }

        /// <summary>
        /// String, optional
        /// </summary>
        public string MatchValue { get; set; }

        /// <summary>
        /// String, optional
        /// </summary>
        public string MatchValueGroups { get; set; }

        /// <summary>
        /// String, optional
        /// </summary>
        public string ErrorIfOnLine { get; set; }

    }
}
