using System;
using System.Collections.Generic;
using System.Linq;

namespace VALRITO.Models.Generic.Mustache.ViewModels
{
    /// <summary>
    /// The pager of a list view: NumberOfItems items a page, Page counted from 1, and the links
    /// GeneratePages builds from those and TotalNumberOfItemsAvailable.
    /// </summary>
    public class PaginationViewModel
    {
        /// <summary>For object initializers; GeneratePages works the page count out.</summary>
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
            ShowingNumberOfItems = Math.Max(0, Math.Min(numberOfItems, totalNumberOfItemsAvailable - numberOfItems * (page - 1)));
        }

        public int NumberOfItems { get; set; }

        public int Page { get; set; }

        public int TotalNumberOfItemsAvailable { get; set; }

        public int ShowingNumberOfItems { get; set; }

        public int NumberOfPages { get; set; }

        public List<Page> Pages { get; set; }

        /// <summary>
        /// Sets NumberOfPages and fills Pages: the previous arrow, page 1, up to five pages on each
        /// side of the current one, ".." gaps (PageNumber -1), the last page and the next arrow.
        /// Page 10 of 30 gives «,1,..,5-15,..,30,». Returns Pages.
        /// </summary>
        public List<Page> GeneratePages()
        {
            NumberOfPages = NumberOfItems > 0 ? (int)Math.Ceiling((double)TotalNumberOfItemsAvailable / NumberOfItems) : 0;
            Pages = new List<Page>();
            Add(Page - 1, "«", Page == 1 ? "disabled" : "");
            AddNumber(1);
            if (Page - 5 > 2)
                Add(-1, "..", "disabled");

            for (var i = Math.Max(2, Page - 5); i <= Page; i++)
            {
                if (Page - 5 <= 0 || i != NumberOfPages)
                    AddNumber(i);
            }

            if (Page != NumberOfPages)
            {
                for (var i = Page + 1; i <= Math.Min(Page + 5, NumberOfPages - 1); i++)
                    AddNumber(i);
            }

            if (Page + 5 < NumberOfPages - 1)
                Add(-1, "..", "disabled");

            if (NumberOfPages > 1 && !Pages.Any(p => p.PageNumber == NumberOfPages))
                AddNumber(NumberOfPages);

            Add(Page + 1, "»", NumberOfPages == Page ? "disabled" : "");
            return Pages;
        }

        private void AddNumber(int pageNumber)
        {
            Add(pageNumber, pageNumber.ToString(), pageNumber == Page ? "active" : "");
        }

        private void Add(int pageNumber, string displayName, string activeClass)
        {
            Pages.Add(new Page { PageNumber = pageNumber, DisplayName = displayName, ActiveClass = activeClass });
        }
    }
}
