// Stand-in for Audit.Core.AuditDataProvider (Audit.NET library, not served to this build): the base of
// the stores an AuditScope writes its event to. Only the member part 017 (DAL) overrides.
namespace Audit.Core
{
    public abstract class AuditDataProvider
    {
        /// <summary>
        /// Stores a finished event and returns an id for it.
        /// </summary>
        public abstract object InsertEvent(AuditEvent auditEvent);
    }
}
