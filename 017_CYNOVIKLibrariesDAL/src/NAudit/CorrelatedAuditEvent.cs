namespace CYNOVIK.Libraries.DAL.NAudit
{
    using System;

    using Audit.Core;

    using VALRITO.Libraries.Common.Generic;

    using Libraries.Model.Transfigures;

    /// <summary>
    /// The correlated audit event.
    /// </summary>
    public class CorrelatedAuditEvent : AuditEvent
    {
        /// <summary>
        /// Gets or sets the correlation id
        /// </summary>
        public Guid CorrelationId { get; set; } = SequentialGuid.NewSequentialGuid();

        /// <summary>
        /// Initialize the audit event
        /// </summary>
        public CorrelatedAuditEvent()
            : base()
        {
        }

        /// <summary>
        /// Initialize the audit event
        /// </summary>
        public CorrelatedAuditEvent(Guid correlationId)
            : this()
        {
            // The property initializer has already set a new sequential id through this(), and
            // this line replaces it with the caller's id.
            CorrelationId = correlationId;
        }


        /// <summary>
        /// Initialize the audit event
        /// </summary>
        public CorrelatedAuditEvent(Guid correlationId, AuditingItem item)
            : this(correlationId)
        {
            // Item is the only audited payload the data provider serializes into the log text.
            Item = item;
        }

        /// <summary>
        /// Gets or sets the item being audited - this is type safe from other generic items that can be audited.
        /// </summary>
        public AuditingItem Item { get; set; }
    }
}
