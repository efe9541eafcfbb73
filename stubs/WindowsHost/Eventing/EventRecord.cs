// Stand-in for System.Diagnostics.Eventing.Reader.EventRecord (namespace WindowsHost.Eventing.Reader: the reference assemblies hold the Windows one, Mono has none) (Windows only): one entry of
// WindowsHost/EventLogs.json.
using System;
using System.Security;
using System.Security.Principal;
using WindowsHost;

namespace WindowsHost.Eventing.Reader
{
    public class EventRecord : IDisposable
    {
        private readonly EventLogEntryData _entry;

        public EventRecord(EventLogEntryData entry, string machineName)
        {
            _entry = entry;
            MachineName = machineName;
        }

        public int Id { get { return _entry.Id; } }

        public byte? Level { get { return _entry.Level; } }

        public string LevelDisplayName
        {
            get
            {
                switch (_entry.Level)
                {
                    case 1: return "Critical";
                    case 2: return "Error";
                    case 3: return "Warning";
                    default: return "Information";
                }
            }
        }

        public DateTime? TimeCreated { get { return _entry.TimeCreated; } }

        public string ProviderName { get { return _entry.ProviderName; } }

        public long? RecordId { get { return _entry.RecordId; } }

        /// <summary>
        /// UserId is always null here, while the Windows EventRecord gives the security identifier
        /// of the event's user when it has one.
        /// </summary>
        public SecurityIdentifier UserId { get { return null; } }

        public string MachineName { get; private set; }

        public string TaskDisplayName { get { return "None"; } }

        public string FormatDescription()
        {
            return _entry.Message;
        }

        public string ToXml()
        {
            // Only these System fields and one Data element are written, without the event schema
            // namespace the Windows EventRecord puts on Event.
            return string.Format("<Event><System><Provider Name=\"{0}\"/><EventID>{1}</EventID><Level>{2}</Level><TimeCreated SystemTime=\"{3:o}\"/><EventRecordID>{4}</EventRecordID><Channel>{5}</Channel><Computer>{6}</Computer></System><EventData><Data>{7}</Data></EventData></Event>",
                SecurityElement.Escape(_entry.ProviderName), _entry.Id, _entry.Level, _entry.TimeCreated.ToUniversalTime(), _entry.RecordId, SecurityElement.Escape(_entry.LogName), SecurityElement.Escape(MachineName), SecurityElement.Escape(_entry.Message));
        }

        public void Dispose()
        {
        }
    }
}
