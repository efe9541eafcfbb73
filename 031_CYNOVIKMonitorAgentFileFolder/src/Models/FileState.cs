namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    /// <summary>
    /// FilesState
    /// </summary>
    public static class FileState
    {
        /// <summary>
        /// Warning
        /// </summary>
        public const string Warning = "Warning";

        /// <summary>
        /// Error
        /// </summary>
        public const string Error = "Error";
    }
}
