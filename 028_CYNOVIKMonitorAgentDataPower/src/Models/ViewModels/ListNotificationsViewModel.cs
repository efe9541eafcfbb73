using CYNOVIK.MonitorAgent.DataPower.Models;
using System.Collections.Generic;
using VALRITO.Models.Generic.Mustache.ViewModels;

namespace CYNOVIK.MonitorAgent.DataPower.Models.ViewModels
{
    /// <summary>
    /// The notifications a rule counts, a page of them, for the ListNotifications template.
    /// </summary>
    public class ListNotificationsViewModel
    {
        public string Name { get; set; }
        public Order Sort { get; set; }
        public int WarningLimit { get; set; }
        public int ErrorLimit { get; set; }
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
        public List<ListNotificationsRowViewModel> Messages { get; set; } = new List<ListNotificationsRowViewModel>();
        public PaginationViewModel Pagination { get; set; }
    }
}
