// Stand-in for Microsoft.BizTalk.Operations.BizTalkMessage (BizTalk Server's operations API, not served by any registry).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.BizTalk.Message.Interop;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.Operations
{
    /// <summary>A message of a service instance: its parts (text bodies) and its context properties.</summary>
    public class BizTalkMessage
    {
        public Guid MessageID { get; set; }
        public string MessageType { get; set; }
        public DateTime CreationTime { get; set; }
        public List<MessagePart> Parts { get; set; } = new List<MessagePart>();
        public List<ContextEntry> ContextProperties { get; set; } = new List<ContextEntry>();

        [JsonIgnore] public int PartCount => Parts.Count;

        [JsonIgnore] public IBaseMessageContext Context => new MessageContext(ContextProperties);

        public IBaseMessagePart GetPartByIndex(int index, out string partName)
        {
            partName = Parts[index].Name;
            return Parts[index];
        }

        public class MessagePart : IBaseMessagePart
        {
            public string Name { get; set; }
            public string Body { get; set; }

            /// <summary>
            /// Each read gives a new stream of Body's UTF-8 bytes, empty when Body is null, so a
            /// part here holds only text, unlike BizTalk, whose part data can be any bytes.
            /// </summary>
            [JsonIgnore] public Stream Data => new MemoryStream(Encoding.UTF8.GetBytes(Body ?? ""));
        }

        public class ContextEntry
        {
            public string Name { get; set; }
            public string Namespace { get; set; }
            public string Value { get; set; }
        }

        private class MessageContext : IBaseMessageContext
        {
            private readonly List<ContextEntry> _entries;

            public MessageContext(List<ContextEntry> entries)
            {
                _entries = entries;
            }

            public uint CountProperties => (uint)_entries.Count;

            public object ReadAt(int index, out string strName, out string strNamespace)
            {
                strName = _entries[index].Name;
                strNamespace = _entries[index].Namespace;
                return _entries[index].Value;
            }
        }
    }
}
