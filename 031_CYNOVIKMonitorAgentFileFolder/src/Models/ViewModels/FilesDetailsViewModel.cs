/*
 * Sorted file list for display, with the sort direction and the time evaluation name as text.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels
{
    public class FilesDetailsViewModel
    {
        public FileOrder Sort { get; set; }
        public string OrderIcon
        {
            get
            {
                // ASC gives the ascending icon class; any other FileOrder value gives the
                // descending one.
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

        public List<FileRowViewModel> Files;
        public string TimeEvaluationType;
    }
}
