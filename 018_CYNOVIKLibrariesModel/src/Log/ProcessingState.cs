namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// Where an event is in the message processing. 0 to 3 keep the numbers of the plug-in
    /// ProcessingState (Unprocessed, Processed, CompletedWithWarnings, Failed). The second names
    /// are the spellings other callers use for the same state.
    /// </summary>
    public enum ProcessingState
    {
        New = 0,

        Completed = 1,
        CompletedWithSuccess = Completed,
        Complete = Completed,

        CompletedWithWarnings = 2,
        CompleteWithWarnings = CompletedWithWarnings,

        CompletedWithFailure = 3,

        /// <summary>
        /// Marks an event to be processed again: its earlier search field values are deleted first.
        /// </summary>
        Failed = 4,
        Delete = Failed,

        /// <summary>
        /// Only counted into the metrics, not indexed.
        /// </summary>
        CountOnly = 5
    }
}
