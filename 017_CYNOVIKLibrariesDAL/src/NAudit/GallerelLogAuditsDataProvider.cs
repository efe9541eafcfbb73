/*
 * Turns audit events into LogAudit rows written through a LogAudits instance built from the
 * connection string and user given at construction. InsertEvent takes the correlation id and
 * audited item from a CorrelatedAuditEvent, picks a level and reads "Source" from custom fields.
 * It then joins the comments and the serialized item into the Operation text.
 */
namespace CYNOVIK.Libraries.DAL.NAudit
{
    using System;
    using System.Text;

    using Audit.Core;

    using VALRITO.Libraries.Common.Generic;

    using CYNOVIK.Libraries.DAL.Log;

    using Libraries.Model.Log;
    using Libraries.Model.Transfigures;

    using Newtonsoft.Json;

    /// <summary>
    /// The db audit data provider.
    /// </summary>
    /// <seealso cref="Audit.Core.AuditDataProvider" />
    public class GallerelLogAuditsDataProvider : AuditDataProvider
    {
        private LogAudits _logAudits;
        private string _currentUser;

        public GallerelLogAuditsDataProvider(string connectionString, string currentUser)
        {
            _currentUser = currentUser;
            _logAudits = new LogAudits(connectionString, currentUser);
        }

        /// <summary>
        /// When implemented in the derived data provider, inserts a new event and returns an id.
        /// </summary>
        /// <param name="auditEvent">The <see cref="T:Audit.Core.AuditEvent" />.</param>
        /// <returns>
        /// An uniqueId for the created event.
        /// </returns>
        public override object InsertEvent(AuditEvent auditEvent)
        {
            // Events that are not CorrelatedAuditEvent keep Guid.Empty and no item.
            var correlation = Guid.Empty;
            AuditingItem item = null;

            var errorEvent = auditEvent as CorrelatedAuditEvent;
            if (errorEvent != null)
            {
                correlation = errorEvent.CorrelationId;
                item = errorEvent.Item;
            }

            string source = null;
            LogAuditLevel logAuditLevel = LogAuditLevel.Info;

            // The level starts at Info and becomes Error when the environment records an
            // exception. A "LogAuditLevel" custom field checked below overrides both.
            if (auditEvent.Environment.Exception != null)
            {
                logAuditLevel = LogAuditLevel.Error;
            }

            if (auditEvent.CustomFields != null)
            {
                object sourceobjt;
                if (auditEvent.CustomFields.TryGetValue("Source", out sourceobjt))
                {
                    source = (string)sourceobjt;
                }

                object auditLevel;
                if (auditEvent.CustomFields.TryGetValue("LogAuditLevel", out auditLevel))
                {
                    // A value of any other type is ignored, so the level chosen above stays.
                    if (auditLevel is LogAuditLevel)
                    {
                        LogAuditLevel level = (LogAuditLevel)auditLevel;
                        logAuditLevel = level;
                    }
                }
            }

            // Each comment goes on its own line, followed by the item as JSON using
            // Configuration.JsonSettings; TrimEnd below removes the final line break.
            StringBuilder builder = new StringBuilder();

            if (auditEvent.Comments != null)
            {
                foreach (string item1 in auditEvent.Comments)
                {
                    builder.AppendLine(item1);
                }
            }

            if (item != null)
            {

                builder.AppendLine(JsonConvert.SerializeObject(item, Configuration.JsonSettings));
            }

            // Duration is cast from the event's value, and the creator comes from the constructor,
            // not from the event.
            this._logAudits.Insert(new Libraries.Model.Log.LogAudit
                      {
                          CorrelationId = correlation,
                          Duration = (double)auditEvent.Duration,
                          CreatedBy = this._currentUser,
                          Created = auditEvent.StartDate,
                          Function = auditEvent.EventType,
                          LogAuditLevel = logAuditLevel,
                          Source = source,
                          Operation = builder.ToString().TrimEnd(),
                      });

            // The event object itself is returned as the id, not a key from the insert.
            return auditEvent;
        }
    }
}
