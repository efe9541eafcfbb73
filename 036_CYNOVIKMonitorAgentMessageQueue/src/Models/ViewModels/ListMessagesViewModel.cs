/*
 * Holds what a message list page shows: the queue name, its message rows, paging data, the sort
 * direction and the warning and error thresholds. The constructor creates the rows list and the
 * pagination object, so neither is null unless a caller replaces it.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels
{
    public class ListMessagesViewModel
    {
        #region Constructors

        public ListMessagesViewModel()
        {
            Pagination = new PaginationViewModel();
            Messages = new List<ListMessagesRowViewModel>();
        }

        #endregion

        #region Properties

        public string Name { get; set; }

        public List<ListMessagesRowViewModel> Messages { get; set; }

        public PaginationViewModel Pagination { get; set; }

        public Order Sort { get; set; }

        /// <summary>
        /// Only ASC gives the ascending icon; DESC, or any other value cast into Order, gives the
        /// descending one.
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

        public int WarningLimit { get; set; }

        public int ErrorLimit { get; set; }

        /// <summary>
        /// The time thresholds are kept as ready-made display text, not as TimeSpan values.
        /// </summary>
        public string WarningTimeSpan { get; set; }

        public string ErrorTimeSpan { get; set; }

        #endregion
    }
}
