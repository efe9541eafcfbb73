using System.Collections.Generic;
using CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels;

namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Models.ViewModels
{
    /// <summary>
    /// One page of the messages on a queue, with the queue's limits, as the message lists of
    /// every broker fill it.
    /// </summary>
    public class ListMessagesViewModel
    {
        public ListMessagesViewModel()
        {
            Pagination = new PaginationViewModel();
            Messages = new List<ListMessagesRowViewModel>();
        }

        public string ServerName { get; set; }

        public string Name { get; set; }

        public List<ListMessagesRowViewModel> Messages { get; set; }

        public PaginationViewModel Pagination { get; set; }

        public Order Sort { get; set; }

        public int WarningLimit { get; set; }

        public int ErrorLimit { get; set; }

        public string WarningTimeSpan { get; set; }

        public string ErrorTimeSpan { get; set; }

        public bool IsTransactional { get; set; }

        public bool IsSystemQueue { get; set; }
    }
}
