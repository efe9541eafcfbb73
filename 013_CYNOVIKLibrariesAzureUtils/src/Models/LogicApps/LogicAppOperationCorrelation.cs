namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    /// <summary>
    /// Holds the client tracking id of a workflow run.
    /// </summary>
    public class LogicAppOperationCorrelation
    {
        /// <summary>
        /// Gets or sets the client tracking id.
        /// </summary>
        public string clientTrackingId { get; set; }
    }
}
