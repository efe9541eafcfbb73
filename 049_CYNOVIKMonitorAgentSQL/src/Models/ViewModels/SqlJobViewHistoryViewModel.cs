/*
 * Carries a SQL job's history rows together with the paging figures that a view renders.
 */
using System.Collections.Generic;
using VALRITO.Models.Generic.Mustache.ViewModels;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SqlJobViewHistoryViewModel
    {
        public SqlJobViewHistoryViewModel(int numberOfItemsPerPage)
        {
            NumberOfItemsPerPage = numberOfItemsPerPage;
            // Pages starts as an empty list, but JobHistory stays null and the other numbers stay
            // zero until a caller sets them.
            Pages = new List<Page>();
        }

        public string JobName { get; set; }
        public List<SqlJobHistoryRowViewModel> JobHistory { get; set; }
        public int TotalNumberOfHistoryRows { get; set; }
        public int RangeMin { get; set; }
        public int RangeMax { get; set; }
        public int CurrentPage { get; set; }
        public int NumberOfPages { get; set; }
        public int NumberOfItemsPerPage { get; set; }
        public List<Page> Pages { get; set; }
    }
}
