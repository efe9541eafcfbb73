/*
 * Wraps a server log entry and exposes its timestamp as fixed-format text for display.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SqlServerLogEntryViewModel
    {
        private ServerLogEntry _logEntry;

        public SqlServerLogEntryViewModel()
        {
        }

        public SqlServerLogEntryViewModel(ServerLogEntry logEntry)
        {
            LogEntry = logEntry;
        }

        public ServerLogEntry LogEntry
        {
            get { return _logEntry; }
            set { _logEntry = value; }
        }

        public string CustomLogDateTime
        {
            get
            {
                // HH gives 24-hour time, and every field is zero-padded, so these strings sort in
                // time order.
                string value = LogEntry.LogDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                return value;
            }
        }
    }
}
