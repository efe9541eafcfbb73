namespace VALRITO.Libraries.Service.WorkItems.Base
{
    /// <summary>
    /// Where a work item is in its life. A run asked to stop or pause is expected to look at the
    /// state between its batches and end early; the services name that request in several ways, so
    /// those names are aliases of StopRequested (and CloseAndInactive of Stopped).
    /// </summary>
    public enum WorkItemState
    {
        /// <summary>Not started yet.</summary>
        NotRunning,

        /// <summary>Started, waiting for its next run.</summary>
        Waiting,

        /// <summary>In a run.</summary>
        Running,

        /// <summary>Pause asked during a run; it pauses when the run ends.</summary>
        PauseRequested,

        /// <summary>No runs until Resume.</summary>
        Paused,

        /// <summary>Stop asked during a run; it stops when the run ends.</summary>
        StopRequested,

        /// <summary>Stopped; Start starts it again.</summary>
        Stopped,

        Stopping = StopRequested,
        Exiting = StopRequested,
        Cancelling = StopRequested,
        CloseAndInactive = Stopped
    }
}
