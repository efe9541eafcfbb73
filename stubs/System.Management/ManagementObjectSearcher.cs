// Stands in for WMI (System.Management); see System.Management.csproj.
using System.Collections;
using System.Linq;
using System.Messaging;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] _objects;

        internal ManagementObjectCollection(ManagementObject[] objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Knows one class, Win32_PerfFormattedData_msmq_MSMQQueue: a row per private and public queue of the scope's
    /// server in the MSMQ stand-in, with its Name ("server\private$\orders"), BytesinQueue (the size of its message
    /// bodies) and BytesinJournalQueue (0: no journal is kept).
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var className = Regex.Match(_query.QueryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (!string.Equals(className, "Win32_PerfFormattedData_msmq_MSMQQueue", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class");
            }

            var server = _scope.Path.Server;
            var queues = MessageQueue.GetPrivateQueuesByMachine(server)
                .Concat(MessageQueue.GetPublicQueues(new MessageQueueCriteria { MachineName = server }));
            return new ManagementObjectCollection(queues.Select(q =>
            {
                var row = new ManagementObject();
                row["Name"] = $"{server}\\{q.QueueName}";
                row["BytesinQueue"] = (ulong)q.GetAllMessages().Sum(m => m.BodyStream.Length);
                row["BytesinJournalQueue"] = 0ul;
                return row;
            }).ToArray());
        }
    }
}
