using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings;
using CYNOVIK.MonitorAgent.LogFileEvents.Models.ViewModels;
using Pagination = VALRITO.Models.Generic.Mustache.ViewModels.PaginationViewModel;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Helpers
{
    /// <summary>
    /// Display helpers of this agent's lists: sizes, times in the settings' culture, readable
    /// time spans and the pager, by the framework's rules.
    /// </summary>
    public class SourceHelper
    {
        /// <summary>
        /// 1536 gives "1.5 KB", 1048576 gives "1 MB"; under 1024 it is " bytes".
        /// </summary>
        internal static string ConvertBytesToHigher(double bytes)
        {
            return Doubles.ConvertByteSizeToString(bytes);
        }

        /// <summary>
        /// In the culture the settings name, else the current one. The includeTitle flag is not
        /// read.
        /// </summary>
        internal static string GetFormattedFileTime(SettingsModel settingsModel, DateTime dateTime, bool includeTitle = true)
        {
            return dateTime.ToFormatedDateTime(settingsModel.CultureInfo);
        }

        /// <summary>
        /// "1 day, 30 seconds": units that are zero are left out.
        /// </summary>
        internal static string TimeSpanToReadableString(TimeSpan span)
        {
            return span.ToReadableString();
        }

        /// <summary>
        /// The pager for a 1-based page: the previous arrow, page 1, up to five pages on each side
        /// of the current one, ".." gaps (PageNumber -1), the last page and the next arrow.
        /// </summary>
        internal static List<Page> PageGeneration(int page, int numberOfPages)
        {
            var pagination = new Pagination(numberOfPages, page, 1);
            pagination.GeneratePages();

            return pagination.Pages.Select(p => new Page { PageNumber = p.PageNumber, DisplayName = p.DisplayName, ActiveClass = p.ActiveClass }).ToList();
        }
    }
}
