using System;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Result for a single LogEvent: its id, an Ok or Error status, and an error text.
    /// </summary>
    public class LogReceipt
    {
        /// <summary>
        /// LogId van shortened LogEvent
        /// </summary>
        public Guid EventId { get; set; }

        /// <summary>
        /// Kvittering på at LogEvent er modtaget og det er ikke i fejl.
        /// </summary>
        public LogReceiptStatus Status { get; set; }

        /// <summary>
        /// Fejlbeskeden fra endpointen.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
