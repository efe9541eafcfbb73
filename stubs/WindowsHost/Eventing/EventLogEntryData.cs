// Stand-in for an entry of a Windows event log: one line of WindowsHost/EventLogs.json.
using System;

namespace WindowsHost
{
    public class EventLogEntryData
    {
        public long RecordId { get; set; }
        public string LogName { get; set; }
        public string ProviderName { get; set; }
        public int Id { get; set; }
        // 1 Critical, 2 Error, 3 Warning, 4 Information.
        public byte Level { get; set; }
        public DateTime TimeCreated { get; set; }
        public string Message { get; set; }
    }
}
