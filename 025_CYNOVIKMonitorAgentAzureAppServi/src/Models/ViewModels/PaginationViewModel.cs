/*
 * Carries paging figures and the page links for a paged list. The constructor starts Pages empty
 * so links can be appended directly.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.ViewModels
{
    public class PaginationViewModel
    {
        public PaginationViewModel()
        {
            Pages = new List<Page>();
        }

        public int NumberOfItems { get; set; }

        public int Page { get; set; }

        public int TotalNumberOfItemsAvailable { get; set; }

        public int ShowingNumberOfItems { get; set; }

        public int NumberOfPages { get; set; }

        public List<Page> Pages { get; set; }
    }
}
