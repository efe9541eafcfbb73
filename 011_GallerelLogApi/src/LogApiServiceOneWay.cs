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
using System.Security.Principal;
using System.Text;

namespace Gallerel.LogApi
{
    /// <summary>
    /// LogApiServiceOW takes events from client and logs them to the config database, Does not return anything (void)
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class LogApiServiceOneWay : LogApiServiceBase, ILogApiServiceOneWay
    {
        private static readonly ILog log = LogManager.GetLogger("LogApiServiceOneWay");
        /// <summary>
        /// With PerCall each call gets a new instance, so this helper and the log manager it
        /// creates are never shared between calls.
        /// </summary>
        private readonly LogHelper logHelper;
        private readonly AuditManager auditManager;
        /// <summary>
        /// This is the process identity, used when an event has no ProcessingUser.
        /// </summary>
        private readonly string currentUser = WindowsIdentity.GetCurrent().Name;
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogApiServiceOneWay"/> class.
        /// </summary>
        public LogApiServiceOneWay()
        {
            this.logHelper = new LogHelper(this.connectionString, this.currentUser);
            this.auditManager = new AuditManager(this.connectionString, this.currentUser);
        }

        /// <summary>
        /// Logs the event.
        /// Using OperationBehavior(TransactionScopeRequired = true) to support database return values and locking if needed.
        /// </summary>
        /// <param name="e">The event.</param>
        /// <param name="logAgentId">Id of the Log Agent</param>
        [OperationBehavior(TransactionScopeRequired = true)]
        public void LogEvent(Event e, int logAgentId)
        {
            // The rethrow lets the exception escape the operation, so the transaction scope does
            // not complete and its work is rolled back.
            try
            {
                // The returned event id is discarded, because a one-way caller gets no receipt.
                this.logHelper.Log(e, logAgentId);
            }
            catch (LogAPIException ex)
            {
                // Logging and auditing are not guarded here. If either throws, that exception
                // propagates instead of the original.
                log.Error($"Log of Event failed, incoming event:{Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e)))}", ex);
                this.auditManager.Save($"LogApiServiceOneWay - LogEvent failed.{ex}", LogAuditLevel.Error);
                throw;
            }
        }
    }
}
