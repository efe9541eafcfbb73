/*
 * Resolves a message type name for a logged event by calling a stored procedure with the event's
 * endpoint URI and direction and a log agent value id. The query runs with any ambient transaction
 * suppressed. Failures are logged and rethrown wrapped in a new exception.
 */
using System;
using System.Linq;
using System.Transactions;
using log4net;
using Dapper;

using Event = CYNOVIK.Libraries.Model.Log.Event;

namespace CYNOVIK.Libraries.DAL.Config.Microsoft.BizTalk.MGMT
{
    public class Admin : Base.DataAccess
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Admin"/> class.
        /// </summary>
        /// <param name="connectionString">The SQL connection string.</param>
        public Admin(string connectionString) : base(connectionString, "") { }


        internal static readonly ILog log = LogManager.GetLogger("DAL BizTalk.MGMT.Admin");

        /// <summary>
        /// Returns the first value from the procedure, or null when it returns no rows.
        /// </summary>
        public string GetMessageTypeNameFromURI(Event @event, long logAgentValueId)
        {
            try
            {
                string messageTypeName = null;
                var dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("@endpointUri", @event.EndpointUri);
                dynamicParameters.Add("@endpointDirection", @event.EndpointDirection);
                dynamicParameters.Add("@logAgentValueId", logAgentValueId);

                // Suppress keeps this read out of any caller transaction, so it neither joins nor
                // rolls back with it.
                using (var ts = new TransactionScope(TransactionScopeOption.Suppress))
                {
                    using (var conn = GetSqlConnection())
                        messageTypeName = conn.Query<string>("Log_MGMTGetMessageTypeNameForURI",
                            dynamicParameters, commandType: System.Data.CommandType.StoredProcedure).FirstOrDefault();
                    ts.Complete();
                }

                return messageTypeName;
            }
            catch (Exception ex)
            {
                log.Error("Failed to retrieve Message Type from BizTalk", ex);
                // Wraps the error with the original message appended and keeps the original as the
                // inner exception.
                throw new Exception("Failed to retrieve Message Type from BizTalk" + ex.Message, ex);
            }
        }
    }
}
