/*
 * Read-only access to log status codes, found by their own id or by the log agent they belong to,
 * with each call passed straight to a LogStatusCodes data context.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    public class LogStatusCodeManager
    {
        private readonly LogStatusCodes logStatusContext;


        public LogStatusCodeManager(string connectionString, string domainUser)
        {
            logStatusContext = new LogStatusCodes(connectionString, domainUser);
        }

        public LogStatusCode GetById(int logStatusCodeId)
        {
            return logStatusContext.SelectById(logStatusCodeId);
        }

        /// <summary>
        /// Returns the list exactly as the data context gives it for that agent id.
        /// </summary>
        public List<LogStatusCode> GetByLogAgent(int logAgentId)
        {
            return logStatusContext.SelectByLogAgent(logAgentId);
        }


    }
}
