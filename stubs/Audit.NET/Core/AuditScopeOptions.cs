// Stand-in for Audit.Core.AuditScopeOptions (Audit.NET library, not served to this build): what
// AuditScope.Create is given. Only the members part 017 (DAL) sets.
namespace Audit.Core
{
    public class AuditScopeOptions
    {
        /// <summary>
        /// The event to fill; a new AuditEvent when null.
        /// </summary>
        public AuditEvent AuditEvent { get; set; }

        /// <summary>
        /// The store the event is written to when the scope ends.
        /// </summary>
        public AuditDataProvider DataProvider { get; set; }
    }
}
