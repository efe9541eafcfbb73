/*
 * Formats values for display: byte counts with a binary unit, date-times in a configured culture,
 * time spans as readable text, and the list of page links for paged message views. All the methods
 * are static and share no state. PageGeneration builds a list of Page entries, which
 * PaginationViewModel.GeneratePages stores after computing the page count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CYNOVIK.Libraries.Contracts.DataContracts;
using System;
using CYNOVIK.MonitorAgent.MessageQueue.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels;
using CYNOVIK.MonitorAgent.MessageQueue.Models;
using System.Globalization;

namespace CYNOVIK.MonitorAgent.MessageQueue.Helpers
{
    public class SourceHelper
    {
        #region Internal Methods

        /// <summary>
        /// Each threshold is the next power of 1024, and results are rounded to one decimal place.
        /// For example, 1536 gives "1.5 KB". Values under 1024 are printed unrounded, and anything
        /// from 1024^4 up is shown in TB. The number is turned into text with the current culture's
        /// formatting.
        /// </summary>
        internal static string ConvertBytesToHigher(double bytes)
        {
            if (bytes < 1024d) return bytes + " bytes";

            if (bytes < 1048576d)
                return Math.Round(bytes/1024d, 1) + " KB";

            if (bytes < 1073741824d)
                return Math.Round(bytes/1048576d, 1) + " MB";

            if (bytes < 1099511627776d)
                return Math.Round(bytes/1073741824d, 1) + " GB";

            return Math.Round(bytes/1099511627776d, 1) + " TB";
        }

        internal static string GetFormattedFileTime(SettingsModel settingsModel, DateTime dateTime, bool includeTitle = true)
        {
            var cultureInfo = CultureInfo.CurrentCulture;
            // If settingsModel.CultureInfo is not a valid culture name, or the read throws for any
            // reason, the exception is swallowed and the current culture is kept.
            try
            {
                cultureInfo = new CultureInfo(settingsModel.CultureInfo);
            }
            catch (Exception)
            {
            }

            // Passing only a format provider uses that culture's general date and time pattern.
            return dateTime.ToString(cultureInfo.DateTimeFormat);
        }

        /// <summary>
        /// Joins the nonzero day, hour, minute and second parts, using the singular form for 1. For
        /// example, 1 day, 0 hours and 5 minutes gives "1 day, 5 minutes".
        /// </summary>
        internal static string TimeSpanToReadableString(TimeSpan span)
        {
            // Each part is tested on Duration(), the absolute value, so negative spans still
            // produce text. Milliseconds are ignored.
            var s = string.Format("{0}{1}{2}{3}",
                span.Duration().Days > 0 ? string.Format("{0:0} day{1}, ", span.Days, span.Days == 1 ? String.Empty : "s") : string.Empty,
                span.Duration().Hours > 0 ? string.Format("{0:0} hour{1}, ", span.Hours, span.Hours == 1 ? String.Empty : "s") : string.Empty,
                span.Duration().Minutes > 0 ? string.Format("{0:0} minute{1}, ", span.Minutes, span.Minutes == 1 ? String.Empty : "s") : string.Empty,
                span.Duration().Seconds > 0 ? string.Format("{0:0} second{1}", span.Seconds, span.Seconds == 1 ? String.Empty : "s") : string.Empty);

            // Trims the separator left behind when the seconds part is empty.
            if (s.EndsWith(", ")) s = s.Substring(0, s.Length - 2);

            // A zero span, or one shorter than a second, would otherwise return an empty string.
            if (String.IsNullOrEmpty(s)) s = "0 seconds";

            return s;
        }

        /// <summary>
        /// Order of the result: a previous arrow, page 1, an optional gap, up to 5 pages on each
        /// side of the current page, another optional gap, the last page, and a next arrow. For
        /// page 10 of 20 the result is «,1,..,5–15,..,20,».
        /// </summary>
        internal static List<Page> PageGeneration(int page, int numberOfPages)
        {
            var pages = new List<Page>();

            // On page 1 this entry points at page 0, so it is marked disabled instead of being
            // left out.
            pages.Add(new Page
            {
                PageNumber = page - 1,
                DisplayName = "«",
                ActiveClass = 1 == page ? "disabled" : ""
            });

            pages.Add(new Page
            {
                PageNumber = 1,
                DisplayName = "1",
                ActiveClass = 1 == page ? "active" : ""
            });

            // These are the edges of the window of up to 5 pages on each side of the current page.
            var validThreshold1 = page - 5;
            var validThreshold2 = page + 5;

            // Shows a gap only when at least one page lies between page 1 and the window. For
            // example, page 8 gives a window starting at 3, so page 2 is hidden.
            if (validThreshold1 > 2)
            {
                pages.Add(new Page
                {
                    PageNumber = -1,
                    DisplayName = "..",
                    ActiveClass = "disabled"
                });
            }

            // When the window reaches page 1 or below, every page from 2 to the current page is
            // listed.
            if (validThreshold1 <= 0)
            {
                for (int i = 2; i <= page; i++)
                {
                    pages.Add(new Page
                    {
                        PageNumber = i,
                        DisplayName = i.ToString(),
                        ActiveClass = i == page ? "active" : ""
                    });
                }
            }
            else
            {
                // Starts at 2 when the window edge is 1, so page 1 is not added twice.
                for (var i = validThreshold1 == 1 ? 2 : validThreshold1; i <= page; i++)
                {
                    // Only reached when the current page is the last one; that page is added later
                    // by the last-page step, with its active class.
                    if (i == numberOfPages)
                        continue;

                    pages.Add(new Page
                    {
                        PageNumber = i,
                        DisplayName = i.ToString(),
                        ActiveClass = i == page ? "active" : ""
                    });
                }
            }

            // Nothing follows the current page when it is the last one.
            if (page != numberOfPages)
            {
                if (validThreshold2 >= numberOfPages)
                {
                    // Stops before the last page, which the last-page step adds.
                    for (var i = page + 1; i < numberOfPages; i++)
                    {
                        pages.Add(new Page
                        {
                            PageNumber = i,
                            DisplayName = i.ToString(),
                            ActiveClass = i == page ? "active" : ""
                        });
                    }
                }
                else
                {
                    for (var i = page + 1; i <= validThreshold2; i++)
                    {
                        pages.Add(new Page
                        {
                            PageNumber = i,
                            DisplayName = i.ToString(),
                            ActiveClass = i == page ? "active" : ""
                        });
                    }
                }
            }

            // Shows a gap only if pages lie between the window's end and the last page. For
            // example, a window ending at 15 of 20 hides pages 16 to 19.
            if (validThreshold2 < numberOfPages - 1)
            {
                pages.Add(new Page
                {
                    PageNumber = -1,
                    DisplayName = "..",
                    ActiveClass = "disabled"
                });
            }

            // The lookup stops the last page being added twice, and the count check stops page 1
            // appearing twice when there is a single page.
            if (numberOfPages > 1 && (pages.FirstOrDefault(p => p.PageNumber == numberOfPages) == null))
            {
                pages.Add(new Page
                {
                    PageNumber = numberOfPages,
                    DisplayName = numberOfPages.ToString(),
                    ActiveClass = (page == numberOfPages ? "active" : "")
                });
            }

            // On the last page this points past the end, so it is marked disabled.
            pages.Add(new Page
            {
                PageNumber = page + 1,
                DisplayName = "»",
                ActiveClass = numberOfPages == page ? "disabled" : ""
            });

            return pages;
        }

        #endregion
    }
}
