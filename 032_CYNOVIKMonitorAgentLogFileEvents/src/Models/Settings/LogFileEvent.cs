namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings
{
    /// <summary>
    /// A pair of start and end matches that must occur within the warning and error time limits.
    /// </summary>
    public class LogFileEvent
    {
        public int ApplicationId { get; set; }

        /// <summary>
        /// String, unique name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// String, required
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// String, required
        /// </summary>
        public string WarningTimeSpan { get; set; }

        /// <summary>
        /// String, required
        /// </summary>
        public string ErrorTimeSpan { get; set; }

        /// <summary>
        /// Show the lines in breadcumb.
        /// </summary>
        public bool ShowLinesInAction { get; set; }

        /// <summary>
        /// String, Filter, optional
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// String, Description, optional
        /// </summary>
        public string Description { get; set; }


        /// <summary>
        /// Type, see RegexMatch, required
        /// </summary>
        public RegexMatch StartMatch { get; set; }

        /// <summary>
        /// Type, see RegexMatch, required
        /// </summary>
        public RegexMatch EndMatch { get; set; }


        /// <summary>
        /// Kept as a string; any parsing happens where it is read.
        /// </summary>
        public string ClearDateTime { get; set; }

        /// <summary>
        /// Nullable, so omitting it leaves the file inclusion rule unset.
        /// </summary>
        public IncludeFileByTime? IncludeFileByTime { get; set; }
        public string IncludeFileTimeSpan { get; set; }
    }
}
