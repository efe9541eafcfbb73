using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Libraries.Service.Contracts;

using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using VALRITO.Models.Generic;
using VALRITO.Libraries.Service.WorkItems;
using VALRITO.Libraries.Service.Models;

namespace CYNOVIK.Service.LoggingService.Models
{
    /// <summary>
    /// Class ExtendedServiceSettings
    /// </summary>
    public class ExtendedServiceSettings : ServiceSettings
    {
        /// <summary>
        /// Gets or sets the name of the log database dac pac file.
        /// </summary>
        /// <value>The name of the log database dac pac file.</value>
        public string LogDatabaseDacPacFileName { get; set; }

        /// <summary>
        /// These cache keys are set elsewhere; this class only holds them.
        /// </summary>
        public string CacheKey_SearchFieldsInMessageTypes_Active { get; set; }
        public string CacheKey_SearchFieldsInMessageTypes_Historical { get; set; }

        /// <summary>
        /// Gives holders of the settings access to the running work items.
        /// </summary>
        public WorkItemController WorkItemController { get; set; }

        /// <summary>
        /// Off by default, so a new settings object starts in normal mode.
        /// </summary>
        public bool InMaintenanceMode { get; set; } = false;
    }


    /// <summary>
    /// Counts and total size for a batch of processed messages.
    /// </summary>
    public class MessageProcessingStatistic
    {
        public int NumberOfItems { get; set; }
        public int NumberOfItemsFailed { get; set; }
        public int TotalNumberOfSearchFieldValues { get; set; }
        /// <summary>
        /// Held as a long, since a summed size can go beyond the int range.
        /// </summary>
        public long TotalSize { get; set; }
    }
}
