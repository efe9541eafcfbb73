/*
 * View model for a paged tracking list of one application resource, with flags for showing message
 * bodies and context.
 */
using VALRITO.Models.Generic.Mustache.ViewModels;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class TrackingListViewModel
    {
        public string ApplicationName { get; set; }
        public string ResourceName { get; set; }
        public PaginationViewModel Pagination { get; set; }
        public bool VisibleBody { get; set; }
        public bool VisibleContext { get; set; }
    }
}
