using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using System.Collections.Generic;
using System.Web;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels
{
    public class PaginationViewModel
    {
        #region Constructors

        /// <summary>
        /// Pages starts empty, not null, so the view can loop over it.
        /// </summary>
        public PaginationViewModel()
        {
            Pages = new List<Page>();
        }

        #endregion

        #region properties
        
        public int NumberOfItems { get; set; }
        /// <summary>
        /// 1-based current page, as PageGeneration expects.
        /// </summary>
        public int Page { get; set; }
        public int TotalNumberOfItemsAvailable { get; set; }
        public int ShowingNumberOfItems { get; set; }
        public int NumberOfPages { get; set; }
        public List<Page> Pages { get; set; }

        #endregion
    }
}
