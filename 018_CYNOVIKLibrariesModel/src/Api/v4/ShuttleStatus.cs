/*
 * Aggregates module statuses and totals the Count of their parts by severity: warnings match
 * WARNING exactly, while errors include every status at or above ERROR. Each total can be limited
 * to promoted parts, and a null Modules or Parts list counts as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4
{
    public class ShuttleStatus
    {
        public List<ModuleStatus> Modules { get; set; }
        public int NumberOfWarnings
        {
            get
            {
                // Sums Count rather than counting parts: two WARNING parts with counts 3 and 2
                // give 5.
                return Modules != null ? Modules.Sum(m => CountWarnings(m.Parts, false)) : 0;
            }
        }
        public int NumberOfErrors
        {
            get
            {
                return Modules != null ? Modules.Sum(m => CountErrors(m.Parts, false)) : 0;
            }
        }
        public int NumberOfPromotedWarnings
        {
            get
            {
                // Promoted totals are never larger than the plain ones, since the same filter only
                // adds IsPromoted.
                return Modules != null ? Modules.Sum(m => CountWarnings(m.Parts, true)) : 0;
            }
        }
        public int NumberOfPromotedErrors
        {
            get
            {
                return Modules != null ? Modules.Sum(m => CountErrors(m.Parts, true)) : 0;
            }
        }

        private int CountWarnings(List<PartStatus> parts, bool onlyPromoted)
        {
            return parts == null 
                ? 0 
                : onlyPromoted 
                    ? parts.Where(p => p.IsPromoted && p.Status == MonitorStatusCode.WARNING).Sum(p => p.Count) 
                    : parts.Where(p => p.Status == MonitorStatusCode.WARNING).Sum(p => p.Count);
        }
        /// <summary>
        /// The &gt;= comparison also counts statuses ordered above ERROR, which the WARNING count
        /// excludes.
        /// </summary>
        private int CountErrors(List<PartStatus> parts, bool onlyPromoted)
        {
            return parts == null
                ? 0
                : onlyPromoted
                    ? parts.Where(p => p.IsPromoted && p.Status >= MonitorStatusCode.ERROR).Sum(p => p.Count)
                    : parts.Where(p => p.Status >= MonitorStatusCode.ERROR).Sum(p => p.Count);
        }
    }
}
