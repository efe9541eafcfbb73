
namespace Gallerel.Service.LoggingService.Models
{
    /// <summary>
    /// Model for Message Processing Statistics
    /// </summary>
    public class MessageProcessingStatistic
    {
        /// <summary>
        /// Gets or sets the number of items.
        /// </summary>
        /// <value>
        /// The number of items.
        /// </value>
        public int NumberOfItems { get; set; }

        /// <summary>
        /// Gets or sets the number of items failed.
        /// </summary>
        /// <value>
        /// The number of items failed.
        /// </value>
        public int NumberOfItemsFailed { get; set; }

        /// <summary>
        /// Gets or sets the total number of search field values.
        /// </summary>
        /// <value>
        /// The total number of search field values.
        /// </value>
        public int TotalNumberOfSearchFieldValues { get; set; }

        /// <summary>
        /// Gets or sets the total size.
        /// </summary>
        /// <value>
        /// The total size.
        /// </value>
        public long TotalSize { get; set; }
    }
}
