/*
 * Paged, sorted list of log files, shaped like the event details model but without time spans.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.ViewModels
{
    public class ShowLogFilesViewModel
    {
        /// <summary>
        /// Starts with empty pagination and an empty file list, so both are non-null until
        /// replaced.
        /// </summary>
        public ShowLogFilesViewModel()
        {
            Pagination = new PaginationViewModel();
            Files = new List<ShowLogFilesRowViewModel>();
        }

        public string Name { get; set; }
        public List<ShowLogFilesRowViewModel> Files { get; set; }
        public PaginationViewModel Pagination { get; set; }
        public Order Sort { get; set; }

        /// <summary>
        /// Ascending icon only for Order.ASC; every other value falls back to descending.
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
    }
}
