/*
 * Accepts a REST-contract log event, passes it to LogHelper for storage and turns the outcome into
 * a receipt, so exceptions do not reach the caller. A LogAPIException gives a Fail receipt
 * carrying its message, and any other exception gives a Fail receipt with a fixed text. Both
 * failure paths also write to log4net and to the audit store through AuditManager, which uses the
 * same connection string and process identity as LogHelper.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Core.Exceptions;
using CYNOVIK.Libraries.Model.Log;
using log4net;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Security.Principal;
using System.Text;

namespace Gallerel.LogApi
{
    /// <summary>
    /// LogApiServiceApi takes events from client and logs them to the config database.
    /// </summary>
    public class LogApiServiceApi 
    {
        private static readonly ILog log = LogManager.GetLogger("LogApiService");
        private readonly LogHelper logHelper;
        private readonly AuditManager auditManager;
        /// <summary>
        /// Field initializers run before the constructor body, so the connection string and
        /// identity are set when the helpers are built; a missing GallerelConfigDatabase entry
        /// makes construction throw.
        /// </summary>
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;
        private readonly string currentUser = WindowsIdentity.GetCurrent().Name;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogApiServiceApi"/> class.
        /// </summary>
        public LogApiServiceApi()
        {
            this.logHelper = new LogHelper(this.connectionString, this.currentUser);
            this.auditManager = new AuditManager(this.connectionString, this.currentUser);
        }

        /// <summary>
        /// Logs the event.
        /// </summary>
        /// <param name="e">The event.</param>
        /// <returns>A generic LogReceipt object, holding the result of the log event execution.</returns>
        public CYNOVIK.Libraries.Contracts.RestApi.Log.LogReceipt LogEvent(CYNOVIK.Libraries.Contracts.RestApi.Log.LogEvent e)
        {
            CYNOVIK.Libraries.Contracts.RestApi.Log.LogReceipt receipt = new CYNOVIK.Libraries.Contracts.RestApi.Log.LogReceipt();

            try
            {
                // Value throws InvalidOperationException when Log returns null, and the general
                // catch below turns that into the generic failure receipt.
                receipt.EventId = this.logHelper.Log(e).Value;
                receipt.Status = CYNOVIK.Libraries.Contracts.RestApi.Log.LogReceiptStatus.Success;
            }
            catch (LogAPIException ex)
            {
                receipt.ErrorMessage = ex.Message;
                receipt.Status = CYNOVIK.Libraries.Contracts.RestApi.Log.LogReceiptStatus.Fail;
                // Errors raised while recording the failure are swallowed so the receipt is still
                // returned; the event is serialized to JSON and Base64-encoded before it is
                // written.
                try
                {
                    log.Error($"Log of Event failed, incoming event:{Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e)))}", ex);
                    this.auditManager.Save($"LogApiServiceApi - LogEvent failed. {ex}", LogAuditLevel.Error);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Only this fixed text goes back to the client; the exception details go to
                // log4net and the audit store.
                receipt.ErrorMessage = "Log of Event failed due to an internal error.";
                receipt.Status = CYNOVIK.Libraries.Contracts.RestApi.Log.LogReceiptStatus.Fail;
                try
                {
                    log.Error("Log of Event failed", ex);
                    this.auditManager.Save($"LogApiServiceApi - LogEvent failed. {ex}", LogAuditLevel.Error);
                }
                catch { }
            }

            return receipt;
        }
    }
}
