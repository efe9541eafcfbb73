/*
 * Forwards copying, retrying, inserting and updating of tracked message data to a MessageData DAL
 * object. The two cleanup methods delete only from a log database that is old enough, available
 * and not read-only. Cleanup failures are caught, written to the log4net logger and saved as a
 * failed audit entry through AuditManager, so the caller gets no exception.
 */
using System;
using System.Collections.Generic;

using CYNOVIK.Libraries.Model.BizTalkLogAgent;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Utils.Helpers;

using log4net;

namespace CYNOVIK.Libraries.Core
{
    public class MessageDataManager
    {
        private readonly string _connectionString;
        private readonly string _domainUser;

        private readonly AuditManager _auditManager;

        private readonly CYNOVIK.Libraries.DAL.Log.MessageData _messageDataDal;

        internal static readonly ILog log = LogManager.GetLogger("MessageDataManager");

        public MessageDataManager(string connectionString, string domainUser)
        {
            _connectionString = connectionString;
            _domainUser = domainUser;

            _messageDataDal = new CYNOVIK.Libraries.DAL.Log.MessageData(connectionString, domainUser);
            _auditManager = new AuditManager(connectionString, domainUser);
        }

        public DTACopyTrackedData CopyTrackedData(int maxNumberOfCopiedDataRows, int logAgentValueId, DTACopyTrackedData lastTrackedData, bool continueOnMissingParts)
        {
            return _messageDataDal.CopyTrackedData(maxNumberOfCopiedDataRows, logAgentValueId, lastTrackedData, continueOnMissingParts);
        }

        public DTACopyTrackedData RetryCopyTrackedData(int maxNumberOfCopiedDataRows, int logAgentValueId, DTACopyTrackedData lastTrackedData, bool continueOnMissingParts)
        {
            return _messageDataDal.RetryCopyTrackedData(maxNumberOfCopiedDataRows, logAgentValueId, lastTrackedData, continueOnMissingParts);
        }

        public DateTimeOffset GetLastFromBizTalk(int logAgentValueId)
        {
            return _messageDataDal.SelectLastFromBizTalk(logAgentValueId);
        }

        public void DeleteMessageDataForMissingEvents(LogDatabase logDatabase , List<LogAgent> logAgents, int days, LogAuditHelper logAuditHelper)
        {
            try
            {
                DateTime utcNow = DateTime.UtcNow;
                // This check skips databases younger than the retention window. With days = 30, a
                // database that started 40 days ago passes and one that started 20 days ago is
                // skipped.
                if (logDatabase.StartDate.AddDays(days) < utcNow)
                {
                    // An open-ended database (EndDate at DateTime.MinValue) always passes.
                    // Otherwise the cutoff is days + 7 before now: with days = 30, an EndDate 10
                    // days ago passes and an EndDate 50 days ago is skipped.
                    if (logDatabase.EndDate == DateTime.MinValue || logDatabase.EndDate > utcNow.Subtract(TimeSpan.FromDays(days + 7)))
                    {
                        var logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);
                        // IsAvailable caches its result for 20 seconds per server and database. A
                        // read-only database is skipped even when it can be reached.
                        if (logDatabasesManager.IsAvailable(logDatabase) && !logDatabase.IsReadOnly)
                        {
                            // Casting CorrelationId to Guid throws when it has no value. The catch
                            // below then records that as a failed cleanup.
                            _messageDataDal.DeleteMessageDataRowsForMissingEvents(days, logAgents, logDatabase.Server, logDatabase.Database, (Guid)logAuditHelper.CorrelationId);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                string message = string.Format("Problem to Delete message data for missing events older than {0} days in log {1}", days, logDatabase.DatabaseOnServerToString());
                log.Error(message, exc);

                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Error));

            }
        }

        /// <summary>
        /// Returns the number of audits deleted. It returns zero when the database is unavailable
        /// or read-only, or when the delete throws, because the failure is only logged and audited.
        /// </summary>
        public int DeleteLogAudits(LogDatabase logDatabase, int days, LogAuditHelper logAuditHelper)
        {
            var logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);
            var logAuditsDal = new CYNOVIK.Libraries.DAL.Log.LogAudits(_connectionString, _domainUser);

            int deleteCount = 0;
            try
            {
                if (logDatabasesManager.IsAvailable(logDatabase) && !logDatabase.IsReadOnly)
                {
                    deleteCount += logAuditsDal.DeleteByDays(days, logDatabase.Server, logDatabase.Database);
                }
            }
            catch (Exception exc)
            {
                string message = string.Format("There is a problem to Delete log audits older than {0} days in the database {1} on server {2}", days,logDatabase.Database, logDatabase.Server);
                log.Error(message, exc);
                
                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Error));

            }

            return deleteCount;          
        }

        [Obsolete("Use Insert instead")]
        public void SaveTrackedData(Guid messageGuid, DateTimeOffset logDateTime, byte[] messageBody, long logAgentSourceId)
        {
            // Passes 0 as the body id and null as the size, which Insert would otherwise let the
            // caller supply.
            _messageDataDal.Insert(messageGuid, 0, logDateTime, messageBody, null,  logAgentSourceId);
        }

        public void Insert(Guid messageGuid, int bodyId, DateTimeOffset logDateTime, byte[] messageBody, long? size, long logAgentSourceId)
        {
            _messageDataDal.Insert(messageGuid, bodyId, logDateTime, messageBody, size, logAgentSourceId);
        }

        public void Update(LogDatabase logDatabase, Guid messageGuid, int bodyId, long size)
        {
            _messageDataDal.Update(logDatabase, messageGuid, bodyId, size);
        }
    }
}
