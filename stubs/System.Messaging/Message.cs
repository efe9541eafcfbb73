// Stands in for the MSMQ client (System.Messaging); see System.Messaging.csproj and MessageStore.cs.
using System.Collections;
using System.ComponentModel;
using System.IO;

namespace System.Messaging
{
    public class Message : Component
    {
        private object _body;

        /// <summary>
        /// A body that was set is returned as set; one that was received is read from BodyStream by the Formatter.
        /// </summary>
        public object Body
        {
            get { return _body ?? (_body = BodyStream != null && Formatter != null ? Formatter.Read(this) : null); }
            set { _body = value; }
        }

        public Stream BodyStream { get; set; }

        public IMessageFormatter Formatter { get; set; }

        public string Label { get; set; } = string.Empty;

        public string Id { get; internal set; }

        public DateTime ArrivedTime { get; internal set; }

        public DateTime SentTime { get; internal set; }

        internal byte[] WriteBody(IMessageFormatter queueFormatter)
        {
            if (_body != null)
            {
                (Formatter ?? queueFormatter).Write(this, _body);
            }
            using (var copy = new MemoryStream())
            {
                if (BodyStream != null)
                {
                    BodyStream.Position = 0;
                    BodyStream.CopyTo(copy);
                }
                return copy.ToArray();
            }
        }
    }

    /// <summary>
    /// Walks the messages that were on the queue when it was made, oldest first, leaving them there.
    /// </summary>
    public class MessageEnumerator : MarshalByRefObject, IEnumerator, IDisposable
    {
        private readonly MessageStore _store;
        private readonly string[] _files;
        private readonly IMessageFormatter _formatter;
        private int _index = -1;

        internal MessageEnumerator(MessageStore store, string[] files, IMessageFormatter formatter)
        {
            _store = store;
            _files = files;
            _formatter = formatter;
        }

        public Message Current { get; private set; }

        object IEnumerator.Current => Current;

        /// <summary>
        /// Skips messages that were received since the enumerator was made.
        /// </summary>
        public bool MoveNext()
        {
            while (++_index < _files.Length)
            {
                if (File.Exists(_files[_index]))
                {
                    Current = _store.Read(_files[_index], _formatter);
                    return true;
                }
            }
            Current = null;
            return false;
        }

        public void Reset()
        {
            _index = -1;
        }

        public void Dispose()
        {
        }
    }
}
