/*
 * Health summary for modules, each made of parts with a status code, a count and a promoted flag.
 * ModuleStatus reports its worst part status. ShuttleStatus adds up part counts across all modules
 * into Information, Warning, Error and Critical totals, once for all parts and once for promoted
 * parts only. All derived values are recomputed on each read and never stored.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.Status
{
    public class ModuleStatusCount
    {
        public int Information { get; set; }
        public int Warning { get; set; }
        public int Error { get; set; }
        public int Critical { get; set; }
    }

    public class ModuleStatus
    {
        public string Name { get; set; }

        /// <summary>
        /// Returns the part status with the highest underlying enum value. A null or empty Parts
        /// list gives OK. A null entry inside Parts throws when its Status is read.
        /// </summary>
        public PartStatusCode Status
        {
            get
            {
                if (Parts == null)
                    return PartStatusCode.OK;

                PartStatusCode partStatusCode = PartStatusCode.OK;

                foreach (PartStatus part in Parts)
                {
                    // Compares underlying enum values, so the enum's numeric order decides which
                    // status counts as worse.
                    if (partStatusCode < part.Status)
                        partStatusCode = part.Status;
                }

                return partStatusCode;
            }
        }

        public List<PartStatus> Parts { get; set; }
    }

    public class PartStatus
    {
        public bool IsPromoted { get; set; }
        public PartStatusCode Status { get; set; }
        public string Message { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// A null Link is left out of the serialized JSON.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Link { get; set; }
    }

    public class ShuttleStatus
    {
        public List<ModuleStatus> Modules { get; set; }

        /// <summary>
        /// Builds a new ModuleStatusCount on each read. A null Modules gives all zeros. Example:
        /// one WARNING part with Count 3 and another with Count 2 give Warning 5.
        /// </summary>
        public ModuleStatusCount TotalCount
        {
            get
            {
                return new ModuleStatusCount()
                {
                    Information = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.INFORMATION, false)),
                    Warning = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.WARNING, false)),
                    Error = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.ERROR, false)),
                    Critical = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.CRITICAL, false))
                };
            }
        }

        /// <summary>
        /// Same as TotalCount, but only promoted parts count. In the example, if only the part with
        /// Count 3 is promoted, Warning is 3.
        /// </summary>
        public ModuleStatusCount PromotedCount
        {
            get
            {
                return new ModuleStatusCount()
                {
                    Information = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.INFORMATION, true)),
                    Warning = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.WARNING, true)),
                    Error = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.ERROR, true)),
                    Critical = Modules == null ? 0 : Modules.Sum(m => Count(m.Parts, PartStatusCode.CRITICAL, true))
                };
            }
        }

        /// <summary>
        /// Adds up Count over parts whose status has every bit of type set, so a status that
        /// combines flags counts toward each flag it includes. Enumerable.Sum on int throws
        /// OverflowException if the total passes int.MaxValue.
        /// </summary>
        private int Count(List<PartStatus> parts, PartStatusCode type, bool onlyPromoted)
        {
            if (parts == null)
                return 0;

            if (onlyPromoted)
                return parts.Where(p => p.IsPromoted && p.Status.HasFlag(type)).Sum(p => p.Count);

            return parts.Where(p => p.Status.HasFlag(type)).Sum(p => p.Count);
        }
    }
}
