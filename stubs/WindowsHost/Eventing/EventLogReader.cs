// Stand-in for System.Diagnostics.Eventing.Reader.EventLogReader (namespace WindowsHost.Eventing.Reader: the reference assemblies hold the Windows one, Mono has none) (Windows only). It reads the
// entries of the queried log from WindowsHost/EventLogs.json and applies the parts of the
// structured XPath query the agents write: Provider[@Name=...], Level=n, EventID = n and
// TimeCreated[timediff(@SystemTime) <= ms].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsHost;

namespace WindowsHost.Eventing.Reader
{
    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventLogEntryData> _entries;
        private readonly string _machineName;

        public EventLogReader(EventLogQuery query)
        {
            var providers = Regex.Matches(query.Query, "@Name=(?:'([^']*)'|\"([^\"]*)\")").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            var levels = Regex.Matches(query.Query, @"Level=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            var ids = Regex.Matches(query.Query, @"EventID = (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            var timediff = Regex.Match(query.Query, @"timediff\(@SystemTime\) <= (\d+)");
            var now = DateTime.Now;

            var entries = StandInFolder.Read<EventLogEntryData>("EventLogs.json")
                .Where(e => string.Equals(e.LogName, query.Path, StringComparison.OrdinalIgnoreCase))
                .Where(e => providers.Count == 0 || providers.Contains(e.ProviderName))
                .Where(e => levels.Count == 0 || levels.Contains(e.Level))
                .Where(e => ids.Count == 0 || ids.Contains(e.Id))
                .Where(e => !timediff.Success || (now - e.TimeCreated).TotalMilliseconds <= long.Parse(timediff.Groups[1].Value))
                .OrderBy(e => e.TimeCreated);
            _entries = new Queue<EventLogEntryData>(query.ReverseDirection ? entries.Reverse() : entries);
            _machineName = query.Session == null ? Environment.MachineName : query.Session.Server;
        }

        public int BatchSize { get; set; }

        public EventRecord ReadEvent()
        {
            return _entries.Count == 0 ? null : new EventRecord(_entries.Dequeue(), _machineName);
        }

        public void Dispose()
        {
        }
    }
}
