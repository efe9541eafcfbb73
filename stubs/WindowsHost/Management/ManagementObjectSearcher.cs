// Stand-in for System.Management.ManagementObjectSearcher (WMI, Windows only). It answers the
// WMI classes the agents query from this machine: /proc, /sys and the file system, and a real
// ping for Win32_PingStatus. Any other class gives no instances.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope;
            _query = query;
        }

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope("\\\\.\\root\\cimv2"), new ObjectQuery(queryString))
        {
        }

        public ManagementScope Scope { get; private set; }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query.QueryString, @"FROM\s+(\w+)(?:\s+WHERE\s+(.*))?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var className = match.Groups[1].Value;
            var condition = match.Groups[2].Value;
            // Unlike the real WMI searcher, Get ignores Scope and answers from this machine,
            // whichever server the scope names; it also ignores the selected properties and uses
            // only the class and the WHERE text.
            return new ManagementObjectCollection(WindowsHost.LocalMachine.Instances(className, condition)
                .Select(values => new ManagementObject(values)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementObject> _items;

        public ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public int Count { get { return _items.Count; } }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return _items.Cast<ManagementBaseObject>().GetEnumerator();
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
