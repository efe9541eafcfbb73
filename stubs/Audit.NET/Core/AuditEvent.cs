// Stand-in for Audit.Core.AuditEvent (Audit.NET library, not served to this build): the audit record
// an AuditScope fills and hands to its data provider. Only the members part 017 (DAL) uses.
using System;
using System.Collections.Generic;

namespace Audit.Core
{
    public class AuditEvent
    {
        public AuditEvent()
        {
            Environment = new AuditEventEnvironment();
            Comments = new List<string>();
            CustomFields = new Dictionary<string, object>();
        }

        public string EventType { get; set; }

        public AuditEventEnvironment Environment { get; set; }

        public DateTime StartDate { get; set; }

        /// <summary>
        /// Milliseconds from the scope's start to its end.
        /// </summary>
        public int Duration { get; set; }

        public List<string> Comments { get; set; }

        public Dictionary<string, object> CustomFields { get; set; }
    }
}
