using VALRITO.Libraries.Service.Models;
using VALRITO.Libraries.Service.WorkItems;

namespace Gallerel.Service.LoggingService.Models
{
    /// <summary>
    /// Extended settings for the Service
    /// </summary>
    public class ExtendedServiceSettings : ServiceSettings
    {
        /// <summary>
        /// Gets or sets the filename for both the Active and Archive Database .dacpac file
        /// </summary>
        /// <value>
        /// The name of the log database dac pac file.
        /// </value>
        public string LogDatabaseDacPacFileName { get; set; }

        /// <summary>
        /// Gets or sets the cache key_ search fields in message types_ active database.
        /// </summary>
        /// <value>
        /// The cache key_ search fields in message types_ active database.
        /// </value>
        public string CacheKey_SearchFieldsInMessageTypes_ActiveDatabase { get; set; }

        /// <summary>
        /// Gets or sets the cache key_ search fields in message types_ archive database.
        /// </summary>
        /// <value>
        /// The cache key_ search fields in message types_ archive database.
        /// </value>
        public string CacheKey_SearchFieldsInMessageTypes_ArchiveDatabase { get; set; }

        /// <summary>
        /// Gets or sets the work item controller.
        /// </summary>
        /// <value>
        /// The work item controller.
        /// </value>
        public WorkItemController WorkItemController { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is in maintenance mode.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is in maintenance mode; otherwise, <c>false</c>.
        /// </value>
        public bool InMaintenanceMode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedServiceSettings"/> class.
        /// </summary>
        public ExtendedServiceSettings()
        {
        }
    }
}
