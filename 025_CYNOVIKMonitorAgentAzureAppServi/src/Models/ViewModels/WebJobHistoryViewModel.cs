/*
 * Holds a named web job's history rows, paging data and sort order. The constructor starts with
 * empty rows and pagination.
 */
using CYNOVIK.Libraries.Azure.Utils.Constants;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.ViewModels
{
    public class WebJobHistoryViewModel
    {
        public WebJobHistoryViewModel()
        {
            Pagination = new PaginationViewModel();
            Rows = new List<WebJobHistoryRowViewModel>();
        }

        public string Name { get; set; }

        public List<WebJobHistoryRowViewModel> Rows { get; set; }

        public PaginationViewModel Pagination { get; set; }

        public Order Sort { get; set; }

        /// <summary>
        /// Only Order.ASC gives the ascending icon. Every other Sort value shows the descending
        /// icon.
        /// </summary>
        public string OrderIcon { get { return Sort == Order.ASC ? "fa-sort-asc" : "fa-sort-desc"; } }
    }
}
