/*
 * Describes one SSIS package execution: its ids, its folder, project and package, its start and
 * end times, duration, machine and a count, plus the messages logged for it. Two switch properties
 * over ExecutionStatusCodes turn the raw Status number into an icon class string and a display
 * name.
 */
using CYNOVIK.MonitorAgent.SQL.Models.SSISDB;
using CYNOVIK.MonitorAgent.SQL.Models.ViewModels;

using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class SSISHistory
    {
        /// <summary>
        /// Starts with an empty message list, so callers can add messages without checking for
        /// null.
        /// </summary>
        public SSISHistory()
        {
            this.SSISMessageViewModel = new List<SSISMessageViewModel>();
        }
        public long ExecutionId { get; set; }
        public int Status { get; set; }

        /// <summary>
        /// Failed and endedUnexpectedly share the error icon, succeeded and completed share the
        /// success icon, and canceled and stopping share the ban icon. Running (2) and any number
        /// outside the enum fall to the default hourglass, which is the same icon pending uses.
        /// </summary>
        public string StatusIcon { get {
                switch ((ExecutionStatusCodes)this.Status)
                {
                    case ExecutionStatusCodes.failed:
                        return "fa-close ico-error";
                    case ExecutionStatusCodes.succeeded:
                        return "fa-check ico-success";
                    case ExecutionStatusCodes.created:
                        return "fa-refresh";
                    case ExecutionStatusCodes.pending:
                        return "fa-hourglass-half";
                    case ExecutionStatusCodes.endedUnexpectedly:
                        return "fa-close ico-error";
                    case ExecutionStatusCodes.stopping:
                        return "fa-ban";
                    case ExecutionStatusCodes.completed:
                        return "fa-check ico-success";
                    case ExecutionStatusCodes.canceled:
                        return "fa-ban";
                    default:
                        return "fa-hourglass-half";
                }
                }
        }
        /// <summary>
        /// Uses the same mapping for text, but the default returns "Running", so an unlisted number
        /// such as 0 is also shown as Running.
        /// </summary>
        public string StatusName {
            get {
                switch ((ExecutionStatusCodes)this.Status)
                {
                    case ExecutionStatusCodes.failed:
                        return "Failed";
                    case ExecutionStatusCodes.succeeded:
                        return "Succeeded";
                    case ExecutionStatusCodes.created:
                        return "Created";
                    case ExecutionStatusCodes.pending:
                        return "Pending";
                    case ExecutionStatusCodes.endedUnexpectedly:
                        return "Ended unexpectedly";
                    case ExecutionStatusCodes.stopping:
                        return "Stopping";
                    case ExecutionStatusCodes.completed:
                        return "Completed";
                    case ExecutionStatusCodes.canceled:
                        return "Canceled";
                    default:
                        return "Running";
                }
                } }

        public string FolderName { get; set; }
        public string ProjectName { get; set; }
        public string PackageName { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }

        /// <summary>
        /// Stored on its own; nothing here computes it from StartTime and EndTime.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public string Machine { get; set; }
        public int ExecutedCount { get; set; }

        public List<SSISMessageViewModel> SSISMessageViewModel { get; set; }
    }
}
