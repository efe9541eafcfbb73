/*
 * Paged, sorted list of event detail rows for one named event, with its warning and error time
 * spans.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.ViewModels
{
    public class LogFileEventsDetailsViewModel
    {
        /// <summary>
        /// Creates pagination and an empty row list so both are non-null until a caller replaces
        /// them.
        /// </summary>
        public LogFileEventsDetailsViewModel()
        {
            Pagination = new PaginationViewModel();
            Events = new List<LogFileEventsDetailsRowViewModel>();
        }
        public string Name { get; set; }
        public List<LogFileEventsDetailsRowViewModel> Events { get; set; }
        public PaginationViewModel Pagination { get; set; }
        public Order Sort { get; set; }

        /// <summary>
        /// Only Order.ASC gives the ascending icon; any other Sort value shows descending.
        /// </summary>
        public string OrderIcon
        {
            get
            {
                if (Sort == Order.ASC)
                {
                    return "fa-sort-asc";
                }
                return "fa-sort-desc";
            }
        }
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
    }
}
