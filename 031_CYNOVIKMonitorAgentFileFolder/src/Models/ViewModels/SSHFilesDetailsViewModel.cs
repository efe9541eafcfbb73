/*
 * Page model for an SSH file listing: name, rows, pagination, sort order, and the time evaluation,
 * warning and error span texts.
 */
using VALRITO.Models.Generic.Mustache.ViewModels;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels
{
    public class SSHFilesDetailsViewModel
    {
        public SSHFilesDetailsViewModel()
        {
            // Files starts as an empty list, so rows can be added straight away without a null
            // check.
            Files = new List<FileRowViewModel>();
        }
        public string Name { get; set; }
        public List<FileRowViewModel> Files { get; set; }
        public PaginationViewModel Pagination { get; set; }
        public FileOrder Sort { get; set; }
        public string TimeEvaluationType { get; set; }
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }


        public string OrderIcon
        {
            get
            {
                // Same rule as FilesDetailsViewModel: only ASC maps to the ascending icon.
                if (Sort == FileOrder.ASC)
                {
                    return "fa-sort-asc";
                }
                else
                {
                    return "fa-sort-desc";
                }
            }
        }
    }
}
