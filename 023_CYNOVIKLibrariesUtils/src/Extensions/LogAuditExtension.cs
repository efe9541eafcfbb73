/*
 * Builds an audit entry whose Operation reads "service: message", appends it to the given list and
 * returns that list, so calls can be chained.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Utils.Extensions
{
    public static class LogAuditExtension
    {
        public static List<LogAudit> CreateAndAddLogAudit(this List<LogAudit> logAudits, string serviceName, string message, LogAuditLevel logAuditLevel)
        {
            
            // A null list is replaced here, so callers must keep the returned list; their own
            // variable stays null.
            if (logAudits == null) { logAudits = new List<LogAudit>(); }
            var logAudit = new LogAudit
            { Operation = string.Format("{0}: {1}", serviceName, message), LogAuditLevel = logAuditLevel };

            logAudits.Add(logAudit);

            return logAudits;
        }
    }
}
