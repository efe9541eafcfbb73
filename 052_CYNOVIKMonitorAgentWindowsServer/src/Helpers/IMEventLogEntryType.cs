using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    /// <summary>
    /// Each member is a distinct power of two, so entry types combine with bitwise OR into one mask
    /// and are tested with HasFlag or AND. None is zero and matches no type, so an empty mask
    /// selects nothing; the defined values sum to 31.
    /// </summary>
    [Flags]
    public enum IMEventLogEntryType
    {
        /// <summary>
        /// Indicates that no messages will be written to the event log.
        /// </summary>
        None,
        /// <summary>
        /// An error event. 
        /// This indicates a significant problem.
        /// </summary>
        Error = 1,
        /// <summary>
        /// A warning event. 
        /// This indicates a problem that should be noted.
        /// </summary>
        Warning = 2,
        /// <summary>
        /// An information event. 
        /// This indicates a significant, successful operation.
        /// </summary>
        Information = 4,
        /// <summary>
        /// A success audit event.
        /// This indicates a security event that occurs when a security access attempt succeeds;
        /// for example, a successful logon attempt.
        /// </summary>
        SuccessAudit = 8,
        /// <summary>
        /// A failure audit event.
        /// This indicates a security event that occurs when a security access attempt fails;
        /// for example, a failed attempt to open a file.
        /// </summary>
        FailureAudit = 16
    }
}
