// Stands in for the IBM MQ classes for .NET (IBM.WMQ), which neither Debian nor the package registry serves.
// Queue managers and their queues are kept in a folder on this machine (see MQQueueManager.cs).
// A queue manager is the folder {temp}/WMQ/{name}; a queue is a folder in it; a message is a text
// file in its queue's folder (UTF-8, the message body), taken in name order, so a queue can be filled
// by writing files such as 0001.msg; its put time is the file's last write time. A queue's optional
// MAXDEPTH file holds its maximum depth. A queue manager that has no folder cannot be connected to.
using System.Collections;
using System.IO;

namespace IBM.WMQ
{
    public class MQQueueManager
    {
        private readonly string _folder;

        public MQQueueManager(string queueManagerName, Hashtable properties)
        {
            Name = queueManagerName;
            _folder = Path.Combine(Path.GetTempPath(), "WMQ", queueManagerName ?? string.Empty);
            if (string.IsNullOrEmpty(queueManagerName) || !Directory.Exists(_folder))
            {
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_Q_MGR_NAME_ERROR);
            }
        }

        public string Name { get; private set; }

        /// <summary>
        /// No unit of work is kept, so syncpoints are not offered.
        /// </summary>
        public int SyncPointAvailability
        {
            get { return 0; }
        }

        public MQQueue AccessQueue(string queueName, int openOptions)
        {
            var folder = Path.Combine(_folder, queueName ?? string.Empty);
            if (string.IsNullOrEmpty(queueName) || !Directory.Exists(folder))
            {
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_UNKNOWN_OBJECT_NAME);
            }

            return new MQQueue(folder);
        }

        public void Close()
        {
        }

        public void Disconnect()
        {
        }
    }
}
