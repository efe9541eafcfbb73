// Stands in for the MSMQ client (System.Messaging); see System.Messaging.csproj.
// The queues live in a folder on this machine, {temp}/MSMQ/<machine>; the names this machine
// answers to (".", "localhost", "127.0.0.1" and its host name) share the folder "localhost".
// A queue is a folder named by its queue name: private$/orders (private), orders (public), or
// SYSTEM$;DEADLETTER, SYSTEM$;DEADXACT and SYSTEM$;JOURNAL (system queues, which always exist).
// A queue folder may hold queue.json with the queue's properties, e.g.
//   {"Label":"Orders","Transactional":true,"MaximumQueueSize":1024}
// and holds each message as <sequence>.message:
//   {"Id":"<queue id>\\1","Label":"order","SentTime":"...","ArrivedTime":"...","Body":"<base64>"}
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace System.Messaging
{
    internal class MessageStore
    {
        private static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MSMQ");

        /// <summary>
        /// Reads a path name ("machine\private$\orders") or a direct format name
        /// ("FormatName:DIRECT=OS:machine\queue", "FormatName:DIRECT=TCP:address\queue").
        /// </summary>
        internal MessageStore(string path)
        {
            var name = Regex.Replace(path ?? string.Empty, @"^FormatName:DIRECT=(OS|TCP):", string.Empty, RegexOptions.IgnoreCase);
            var separator = name.IndexOf('\\');
            if (separator <= 0 || separator == name.Length - 1)
            {
                throw new ArgumentException($"Path syntax is invalid: '{path}'.");
            }

            MachineName = name.Substring(0, separator);
            QueueName = name.Substring(separator + 1);
            Folder = Find(MachineFolder(MachineName), QueueName.Split('\\'));
            if (IsSystemQueue(QueueName))
            {
                Directory.CreateDirectory(Folder);
            }
        }

        internal string MachineName { get; }

        internal string QueueName { get; }

        internal string Folder { get; }

        internal bool Exists => Directory.Exists(Folder);

        private string PropertiesFile => System.IO.Path.Combine(Folder, "queue.json");

        internal static bool IsSystemQueue(string queueName)
        {
            return queueName.StartsWith("system$", StringComparison.OrdinalIgnoreCase);
        }

        internal static string MachineFolder(string machineName)
        {
            var local = new[] { ".", "localhost", "127.0.0.1", Environment.MachineName };
            var folder = local.Contains(machineName, StringComparer.OrdinalIgnoreCase) ? "localhost" : machineName.ToLowerInvariant();
            return System.IO.Path.Combine(Root, folder);
        }

        /// <summary>
        /// Queue names are not case-sensitive: each part of the name is matched to an existing folder ignoring case.
        /// </summary>
        private static string Find(string folder, IEnumerable<string> parts)
        {
            foreach (var part in parts)
            {
                var existing = Directory.Exists(folder)
                    ? Directory.GetDirectories(folder).FirstOrDefault(d => string.Equals(System.IO.Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase))
                    : null;
                folder = existing ?? System.IO.Path.Combine(folder, part);
            }
            return folder;
        }

        internal void EnsureExists()
        {
            if (!Exists)
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "The queue does not exist or you do not have sufficient permissions to perform the operation.");
            }
        }

        internal QueueProperties ReadProperties()
        {
            EnsureExists();
            var properties = File.Exists(PropertiesFile)
                ? JsonConvert.DeserializeObject<QueueProperties>(File.ReadAllText(PropertiesFile))
                : new QueueProperties();
            if (properties.Id == Guid.Empty)
            {
                properties.Id = Guid.NewGuid();
                WriteProperties(properties);
            }
            return properties;
        }

        private void WriteProperties(QueueProperties properties)
        {
            File.WriteAllText(PropertiesFile, JsonConvert.SerializeObject(properties, Formatting.Indented));
        }

        /// <summary>
        /// The queue's message files, oldest first.
        /// </summary>
        internal string[] MessageFiles()
        {
            EnsureExists();
            return Directory.GetFiles(Folder, "*.message").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        internal Message Read(string file, IMessageFormatter formatter)
        {
            var stored = JsonConvert.DeserializeObject<StoredMessage>(File.ReadAllText(file));
            return new Message
            {
                Id = stored.Id,
                Label = stored.Label,
                SentTime = stored.SentTime,
                ArrivedTime = stored.ArrivedTime,
                BodyStream = new MemoryStream(stored.Body ?? new byte[0]),
                Formatter = formatter,
            };
        }

        internal void Append(string label, byte[] body, DateTime sentTime)
        {
            var properties = ReadProperties();
            properties.Sequence++;
            WriteProperties(properties);
            var stored = new StoredMessage { Id = $"{properties.Id}\\{properties.Sequence}", Label = label, SentTime = sentTime, ArrivedTime = DateTime.Now, Body = body };
            File.WriteAllText(System.IO.Path.Combine(Folder, $"{properties.Sequence:D10}.message"), JsonConvert.SerializeObject(stored));
        }

        /// <summary>
        /// The queue folders of a machine: its private queues, or its public ones (the folders beside private$ and the system queues).
        /// </summary>
        internal static IEnumerable<string> QueueNames(string machineName, bool privateQueues)
        {
            var folder = MachineFolder(machineName);
            if (privateQueues)
            {
                folder = Find(folder, new[] { "private$" });
            }
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<string>();
            }

            var names = Directory.GetDirectories(folder).Select(System.IO.Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            return privateQueues
                ? names.Select(n => "private$\\" + n)
                : names.Where(n => !string.Equals(n, "private$", StringComparison.OrdinalIgnoreCase) && !IsSystemQueue(n));
        }

        private class StoredMessage
        {
            public string Id { get; set; }
            public string Label { get; set; }
            public DateTime SentTime { get; set; }
            public DateTime ArrivedTime { get; set; }
            public byte[] Body { get; set; }
        }
    }

    internal class QueueProperties
    {
        public Guid Id { get; set; }
        public string Label { get; set; } = string.Empty;
        public bool Transactional { get; set; }
        public long MaximumQueueSize { get; set; } = uint.MaxValue;
        public long MaximumJournalSize { get; set; } = uint.MaxValue;
        public bool UseJournalQueue { get; set; }
        public bool Authenticate { get; set; }
        public short BasePriority { get; set; }
        public Guid Category { get; set; }
        public EncryptionRequired EncryptionRequired { get; set; } = EncryptionRequired.Optional;
        public long Sequence { get; set; }
    }
}
