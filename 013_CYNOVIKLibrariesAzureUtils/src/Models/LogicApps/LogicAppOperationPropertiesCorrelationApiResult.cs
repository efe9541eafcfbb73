namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    /// <summary>
    /// Holds the action and client tracking ids as returned.
    /// </summary>
    public class LogicAppOperationPropertiesCorrelationApiResult
    {
        /// <summary>
        /// Gets or sets the action tracking id.
        /// </summary>
        public string actionTrackingId { get; set; }
        /// <summary>
        /// Gets or sets the client tracking id.
        /// </summary>
        public string clientTrackingId { get; set; }
    }
}
