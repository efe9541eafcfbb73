namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    /// <summary>
    /// NfsEncoding
    /// </summary>
    public enum NfsEncoding
    {
        /// <summary>
        /// ASCII
        /// </summary>
        ASCII,

        /// <summary>
        /// UTF8
        /// </summary>
        UTF8
    }
}
