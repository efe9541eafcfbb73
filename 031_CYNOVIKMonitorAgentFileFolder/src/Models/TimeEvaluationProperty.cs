namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    /// <summary>
    /// Which time should be compared agains the expected time
    /// </summary>
    public enum TimeEvaluationProperty
    {
        /// <summary>
        /// When the file was created
        /// </summary>
        FileCreationTime,
        /// <summary>
        /// When the file was last written to
        /// </summary>
        LastWriteTime
    }
}
