/*
 * Carries one database's size together with its state, recovery model, collation, user access and
 * file type; every field except the numeric Size is text.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class DatabaseSize
    {
        public string DatabaseName { get; set; }
        public long Size { get; set; }
        public string StateDesc { get; set; }
        public string RecoveryModelDesc { get; set; }
        public string CollationName { get; set; }
        public string UserAccessDesc { get; set; }
        public string FileType { get; set; }
    }
}
