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

        internal MQQueue(string folder)
        {
            _folder = folder;
        }

        public int CurrentDepth
        {
            get { return Messages().Length; }
        }

        public void Put(MQMessage message, MQPutMessageOptions putMessageOptions)
        {
            File.WriteAllText(Path.Combine(_folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".msg"), message.Text);
        }

        /// <summary>
        /// Browse-first copies the first message and leaves it; any other get takes it off the queue.
        /// An empty queue fails with MQRC_NO_MSG_AVAILABLE.
        /// </summary>
        public void Get(MQMessage message, MQGetMessageOptions getMessageOptions)
        {
            var first = Messages().FirstOrDefault();
            if (first == null)
            {
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_NO_MSG_AVAILABLE);
            }

            message.Text = File.ReadAllText(first);
            message.Format = MQC.MQFMT_STRING;
            if ((getMessageOptions.Options & MQC.MQGMO_BROWSE_FIRST) == 0)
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
