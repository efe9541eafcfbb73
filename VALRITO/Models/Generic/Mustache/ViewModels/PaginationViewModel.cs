using System;
using System.Collections.Generic;

namespace VALRITO.Models.Generic.Mustache.ViewModels
{
    /// <summary>
    /// The pagination of a list shown by a template: which page of how many, and (after
    /// GeneratePages) a link per page.
    /// </summary>
    public class PaginationViewModel
    {
        public PaginationViewModel()
        {
            Pages = new List<Page>();
        }

        public PaginationViewModel(int totalNumberOfItemsAvailable, int page, int numberOfItems)
            : this()
        {
            TotalNumberOfItemsAvailable = totalNumberOfItemsAvailable;
            Page = page;
            NumberOfItems = numberOfItems;
            NumberOfPages = numberOfItems <= 0 ? 0 : (int)Math.Ceiling(totalNumberOfItemsAvailable / (double)numberOfItems);
            ShowingNumberOfItems = Math.Max(0, Math.Min(numberOfItems, totalNumberOfItemsAvailable - (page - 1) * numberOfItems));
        }

        public int NumberOfItems { get; set; }
        public int Page { get; set; }
        public int TotalNumberOfItemsAvailable { get; set; }
        public int ShowingNumberOfItems { get; set; }
        public int NumberOfPages { get; set; }
        public List<Page> Pages { get; set; }

        /// <summary>A link for every page, the current one marked active.</summary>
        public void GeneratePages()
        {
            Pages = new List<Page>();
            for (int number = 1; number <= NumberOfPages; number++)
            {
                Pages.Add(new Page { PageNumber = number, DisplayName = number.ToString(), ActiveClass = number == Page ? "active" : "" });
            }
        }
    }
}
