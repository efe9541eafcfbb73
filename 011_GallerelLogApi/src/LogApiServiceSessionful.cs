/*
 * Logs events from a client session and returns a receipt for each call. The service is
 * per-session, so one instance and its LogHelper and AuditManager serve every call in a session,
 * bound to the Windows identity of the caller. A LogAPIException becomes a Fail receipt with its
 * message and is also written to log4net and the audit store; other exceptions are not caught
 * here.
 */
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
using System.ServiceModel;
using System.Text;

namespace Gallerel.LogApi
{
    /// <summary>
    /// LogApiServiceSession takes events from client and logs them to the config database.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class LogApiServiceSessionful : LogApiServiceBase, ILogApiServiceSessionful
    {
        private static readonly ILog log = LogManager.GetLogger("LogApiServiceSessionful");
        private readonly LogHelper logHelper;
        private readonly AuditManager auditManager;
        /// <summary>
        /// Read when the instance is created, so construction needs a current WCF security context
        /// with a Windows identity and throws without one.
        /// </summary>
        private readonly string currentUser = ServiceSecurityContext.Current.WindowsIdentity.Name;
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogApiServiceSessionful"/> class.
        /// </summary>
       public LogApiServiceSessionful()
        {
            this.logHelper = new LogHelper(this.connectionString, this.currentUser);
            this.auditManager = new AuditManager(this.connectionString, this.currentUser);
        }

        /// <summary>
        /// Log.
        /// </summary>
        /// <param name="e">The event.</param>
        /// <param name="logAgentId">Id of the Log Agent</param>
        /// <returns>Receipt of the execution.</returns>
        public LogReceipt LogEvent(Event e, int logAgentId)
        {
            LogReceipt receipt = new LogReceipt();

            try
            {
                // ToString is called on the nullable Guid itself, so a null result gives an empty
                // EventId instead of throwing.
                receipt.EventId = this.logHelper.Log(e, logAgentId).ToString();
                receipt.LogStatus = LogStatus.Success;
            }
            catch (LogAPIException ex)
            {
                receipt.ErrorMessage = ex.Message;
                receipt.LogStatus = LogStatus.Fail;
                // Errors raised while recording the failure are swallowed so the receipt is still
                // returned.
                try
                {
                    log.Error($"Log of Event failed, incoming event:{Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e)))}", ex);
                    this.auditManager.Save($"LogApiServiceSessionful - LogEvent failed.{ex}", LogAuditLevel.Error);
                }
                catch { }
            }

            return receipt;
        }
    }
}
