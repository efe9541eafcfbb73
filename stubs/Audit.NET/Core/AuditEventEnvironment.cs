// Stand-in for Audit.Core.AuditEventEnvironment (Audit.NET library, not served to this build): where the
// audited code ran. Only the member part 017 (DAL) reads.
namespace Audit.Core
{
    public class AuditEventEnvironment
    {
        /// <summary>
        /// Text of an exception that ended the audited code, when the caller records one. The scope
        /// does not detect exceptions in flight (Mono has no Marshal.GetExceptionCode); the DAL sets
        /// the LogAuditLevel custom field itself in its catch blocks.
        /// </summary>
        public string Exception { get; set; }
    }
}
