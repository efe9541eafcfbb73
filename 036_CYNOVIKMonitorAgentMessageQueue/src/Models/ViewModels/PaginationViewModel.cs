/*
 * Paging state for a list view. The caller sets Page, NumberOfItems (items per page) and
 * TotalNumberOfItemsAvailable first, then calls GeneratePages. That call derives the page count
 * and the number of rows on the current page, and fills Pages through SourceHelper.PageGeneration.
 */
using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using System.Collections.Generic;
using System.Web;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels
{
    public class PaginationViewModel
    {
        #region Constructors

        public PaginationViewModel()
        {
            Pages = new List<Page>();
        }

        #endregion

        #region properties
        
        public int NumberOfItems { get; set; }
        public int Page { get; set; }
        public int TotalNumberOfItemsAvailable { get; set; }
        public int ShowingNumberOfItems { get; set; }
        public int NumberOfPages { get; set; }
        public List<Page> Pages { get; set; }

        #endregion

        /// <summary>
        /// Fills the page count, the number of items shown and the page links from Page,
        /// NumberOfItems and TotalNumberOfItemsAvailable.
        /// </summary>
        public void GeneratePages()
        {
            // Integer ceiling division: 45 items at 20 per page gives (45+19)/20 = 3. A page size
            // of 0 or less gives 1, and 0 items with a positive page size gives 0.
            NumberOfPages = NumberOfItems > 0 ? (TotalNumberOfItemsAvailable + NumberOfItems - 1) / NumberOfItems : 1;
            // Rows left after the earlier pages, capped at the page size. For example, page 3 of
            // 45 items at 20 per page gives min(20, 5) = 5. A page past the end would give a
            // negative count, which the Max clamps to 0.
            ShowingNumberOfItems = System.Math.Max(0, System.Math.Min(NumberOfItems, TotalNumberOfItemsAvailable - NumberOfItems * (Page - 1)));
            // Replaces the list built in the constructor.
            Pages = SourceHelper.PageGeneration(Page, NumberOfPages);
        }
    }
}
