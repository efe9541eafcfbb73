/*
 * One row of the log file event details table: the matched value, its time, where the start and
 * end matches were found, the status and the overtime. State and Icon are not stored but derived
 * on each read from StatusCode, so setting StatusCode is enough to change both.
 */
using System;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.ViewModels
{
    public class LogFileEventsDetailsRowViewModel
    {
        public int Index { get; set; }
        public string Value { get; set; }
        public string Time { get; set; }
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Line numbers are kept as strings, not ints, as are the file names beside them.
        /// </summary>
        public string StartMatchLineNumber { get; set; }
        public string StartMatchFilename { get; set; }
        public string EndMatchLineNumber { get; set; }
        public string EndMatchFilename { get; set; }
        public ResourceStatusCode StatusCode { get; set; }
        public string Overtime { get; set; }
        public string LogText { get; set; }
        /// <summary>
        /// Checks Warning, Error, then Unavailable; any other status code, including the enum's
        /// default, gives an empty label.
        /// </summary>
        public string State
        {
            get
            {
                if (StatusCode == ResourceStatusCode.Warning)
                {
                    return "Warning";
                }
                if (StatusCode == ResourceStatusCode.Error)
                {
                    return "Error";
                }
                if (StatusCode == ResourceStatusCode.Unavailable)
                {
                    return "Unavailable";
                }
                return "";
            }
        }
        /// <summary>
        /// Unavailable shares the times-circle icon with Error but lacks the ico-danger class, so
        /// the two differ only in that class; other codes give no icon.
        /// </summary>
        public string Icon
        {
            get
            {
                if (StatusCode == ResourceStatusCode.Warning)
                {
                    return "fa-exclamation-triangle ico-warning";
                }
                if (StatusCode == ResourceStatusCode.Error)
                {
                    return "fa-times-circle ico-danger";
                }
                if (StatusCode == ResourceStatusCode.Unavailable)
                {
                    return "fa-times-circle";
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Internal setters, so only code in this assembly can fill the matched lines.
        /// </summary>
        public string StartMatchLine { get; internal set; }
        public string EndMatchLine { get; internal set; }
    }
}
