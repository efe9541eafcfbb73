// Stands in for the IBM MQ classes for .NET (IBM.WMQ), which neither Debian nor the package registry serves.
// Queue managers and their queues are kept in a folder on this machine (see MQQueueManager.cs).
using System;
using System.IO;
using System.Linq;

namespace IBM.WMQ
{
    public class MQQueue
    {
        private readonly string _folder;
        private string _browsed;

        internal MQQueue(string folder)
        {
            _folder = folder;
        }

        public int CurrentDepth
        {
            get { return Messages().Length; }
        }

        /// <summary>
        /// The number in the queue folder's MAXDEPTH file, else IBM MQ's default of 5000.
        /// </summary>
        public int MaximumDepth
        {
            get
            {
                var file = Path.Combine(_folder, "MAXDEPTH");
                return File.Exists(file) ? int.Parse(File.ReadAllText(file).Trim()) : 5000;
            }
        }

        public void Put(MQMessage message, MQPutMessageOptions putMessageOptions)
        {
            File.WriteAllText(Path.Combine(_folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".msg"), message.Text);
        }

        /// <summary>
        /// Browse-first copies the first message and leaves it, browse-next the one after the last
        /// browsed; any other get takes the first message off the queue. The put time is the file's
        /// last write time. No message left fails with MQRC_NO_MSG_AVAILABLE.
        /// </summary>
        public void Get(MQMessage message, MQGetMessageOptions getMessageOptions)
        {
            var after = (getMessageOptions.Options & MQC.MQGMO_BROWSE_NEXT) != 0 ? _browsed : null;
            var first = Messages().FirstOrDefault(f => after == null || string.CompareOrdinal(f, after) > 0);
            if (first == null)
            {
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_NO_MSG_AVAILABLE);
            }

            message.Text = File.ReadAllText(first);
            message.Format = MQC.MQFMT_STRING;
            message.PutDateTime = File.GetLastWriteTimeUtc(first);
            if ((getMessageOptions.Options & (MQC.MQGMO_BROWSE_FIRST | MQC.MQGMO_BROWSE_NEXT)) != 0)
            {
                _browsed = first;
            }
            else
            {
                File.Delete(first);
            }
        }

        public void Close()
        {
        }

        private string[] Messages()
        {
            return Directory.GetFiles(_folder, "*.msg").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }
    }
}
