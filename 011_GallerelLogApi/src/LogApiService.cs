using CYNOVIK.Libraries.Contracts.LogApi;
using CYNOVIK.Libraries.Contracts.LogApi.Data;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Core.Exceptions;
using CYNOVIK.Libraries.Model.Log;
using Event = CYNOVIK.Libraries.Contracts.LogApi.Data.Event;
using log4net;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Security.Principal;
using System.Text;


namespace Gallerel.LogApi
{
    /// <summary>
    /// LogApiService takes events from client and logs them to the config database.
    /// </summary>
    public class LogApiService : LogApiServiceBase, ILogApiService
    {
        /// <summary>
        /// The logger name is shared with LogApiServiceApi, so entries from both classes appear
        /// under one name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("LogApiService");
        private readonly LogHelper logHelper;
        private readonly AuditManager auditManager;
        /// <summary>
        /// Field initializers run before the constructor body, so this value and currentUser are
        /// set before the helpers are built. A missing "GallerelConfigDatabase" entry makes
        /// construction fail with a NullReferenceException.
        /// </summary>
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;
        /// <summary>
        /// This is the identity of the hosting process, not of the caller. It is used when an event
        /// has no ProcessingUser.
        /// </summary>
        private readonly string currentUser = WindowsIdentity.GetCurrent().Name;

        /// <summary>
        /// Entry point for Log an Event.
        /// </summary>
        /// <remarks>
        /// Initializes a new instance of the <see cref="LogApiService"/> class.
        /// </remarks>
        public LogApiService()
        {
            this.logHelper = new LogHelper(this.connectionString, this.currentUser);
            this.auditManager = new AuditManager(this.connectionString, this.currentUser);
        }

        /// <summary>
        /// Logs the event.
        /// </summary>
        /// <param name="e">The Event.</param>
        /// <param name="logAgentId">Id of the Log Agent</param>
        /// <returns>Receipt of the execution. Used internaly for security reasons. Clienset will read the technial exception.</returns>
        public LogReceipt LogEvent(Event e, int logAgentId)
        {
            LogReceipt receipt = new LogReceipt();

            // Only a LogAPIException is turned into a Fail receipt; any other exception leaves the
            // method.
            try
            {
                // If Log returns null, Value throws InvalidOperationException, which the catch
                // below does not handle.
                receipt.EventId = this.logHelper.Log(e, logAgentId).Value.ToString();
                receipt.LogStatus = LogStatus.Success;

            }
            catch (LogAPIException ex)
            {
                receipt.ErrorMessage = ex.Message;
                receipt.LogStatus = LogStatus.Fail;
                // Failures while logging or auditing are swallowed so that the Fail receipt is
                // still returned.
                try
                {
                    // Base64 keeps the serialized event as one token with no newlines or quotes,
                    // whatever the payload holds.
                    log.Error($"Log of Event failed, incoming event:{Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e)))}", ex);
                    this.auditManager.Save($"LogApiService - LogEvent failed. {ex}", LogAuditLevel.Error);
                }
                catch { }
            }

            return receipt;
        }
    }
}
