/*
 * View model for one page of an application's suspended instances. It carries paging data and
 * flags for showing message bodies and context.
 */
using VALRITO.Models.Generic.Mustache.ViewModels;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class SuspendedInstancesPagingListViewModel
    {
        /// <summary>
        /// SuspendedInstances starts empty, while Pagination stays null until assigned.
        /// </summary>
        public SuspendedInstancesPagingListViewModel()
        {
            SuspendedInstances = new List<ServiceInstance>();
        }

        public string ApplicationName { get; set; }
        public List<ServiceInstance> SuspendedInstances { get; set; }
        public PaginationViewModel Pagination { get; set; }

        public bool VisibleBody { get; set; }
        public bool VisibleContext { get; set; }

        public bool Resumable { get; set; }

        public bool MessagesWithBodyFound { get; set; }
    }
}
