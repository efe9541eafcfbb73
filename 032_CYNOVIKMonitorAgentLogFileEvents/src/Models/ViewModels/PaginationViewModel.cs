/*
 * Paging state for a list view, plus one Page entry per page link with its number, label and
 * active CSS class.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.ViewModels
{
    public class Page
    {
        public int PageNumber { get; set; }
        public string DisplayName { get; set; }
        public string ActiveClass { get; set; }
    }

    public class PaginationViewModel
    {
        public PaginationViewModel()
        {
            // Pages starts empty; nothing here fills it from the counts above.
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
