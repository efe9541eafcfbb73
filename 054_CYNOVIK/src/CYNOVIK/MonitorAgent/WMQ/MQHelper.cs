/*
 * Wraps a single IBM MQ queue manager connection behind string-based put, get, browse and depth
 * calls. Connect must succeed before any queue call, because each one starts with
 * CheckValidConnection, which throws InvalidOperationException while the manager is null. Each
 * queue call opens the named queue with only the options it needs, does one operation and closes
 * the queue in a finally block. Disconnect or Dispose closes the manager and resets it to null, so
 * Connect can be called again on the same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IBM.WMQ;
using System.Diagnostics;
using System.Transactions;

namespace CYNOVIK.MonitorAgent.WMQ
{
    public class MQHelper : IDisposable
    {

        /// <summary>
        /// The one connection shared by every queue call; null means not connected.
        /// </summary>
        private MQQueueManager queueManager;

        public MQHelper()
        {
        }

        /// <summary>
        /// This explicit implementation is reached only through IDisposable, for example a using
        /// block, and repeats Disconnect.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (queueManager != null)
            {
                queueManager.Close();
                queueManager.Disconnect();
                queueManager = null;
            }
        }

        /// <summary>
        /// Returns "Connected Successfully" on success. An MQException is rethrown as a plain
        /// Exception carrying only its message, so the MQ reason code is not kept.
        /// </summary>
        public string Connect(string queueManagerName, string channelInfo, bool useXAClient, bool useSSL, bool useCCDT, int port, string channelName, string hostName, string userName, string password)
        {
            string retmsg = "";
            // Releases any earlier connection first, so calling Connect twice does not leave the
            // previous queue manager open.
            Disconnect();

            var connInfo = channelInfo;
            if (!string.IsNullOrEmpty(channelInfo))
            {
                // channelInfo is split on '/', and only the first part replaces channelName;
                // "CH1/host/QM1" gives channelName "CH1". A string without a '/' makes
                // connParts[1] throw IndexOutOfRangeException before any connection attempt.
                var connParts = connInfo.Split('/');
                channelName = connParts[0];
                var ip = connParts[1];
                var qm = connParts[2];
            }

            Hashtable connectionProperties;

            connectionProperties = new Hashtable();
            // These properties are filled in but not used: the connection is opened through
            // ConnectionParameters with user name, password, channel, host name and queue manager,
            // and the client takes the port from MQEnvironment.Port, set below. SSL, XA and CCDT
            // are not applied; the only caller passes false for them.
            connectionProperties.Add(MQC.PORT_PROPERTY, port);
            if (!string.IsNullOrEmpty(channelName))
            {
                connectionProperties.Add(MQC.CHANNEL_PROPERTY, channelName);
            }
            connectionProperties.Add(MQC.HOST_NAME_PROPERTY, hostName);
            if (useSSL)
            {
                connectionProperties.Add("SSL CertStores", System.Environment.GetEnvironmentVariable("MQSSLKEYR"));
                connectionProperties.Add("SSL Cipher Spec", "TLS_RSA_WITH_AES_256_CBC_SHA");
            }

            //Transport is not available by default in MQEnvironment:
            connectionProperties.Add(MQC.TRANSPORT_PROPERTY, MQC.TRANSPORT_MQSERIES_MANAGED);
            connectionProperties.Add(MQC.CONNECT_OPTIONS_PROPERTY, MQC.MQCNO_RECONNECT_Q_MGR);

            // MQEnvironment is static, so these values are shared by every MQHelper in the
            // process, and the most recent Connect call sets them for all of them.
            MQEnvironment.Channel = channelName;
            MQEnvironment.Hostname = hostName;
            MQEnvironment.Port = port;

            try
            {
                global::WMQ.ConnectionParameters parameters = new global::WMQ.ConnectionParameters();
                parameters.Username = userName;
                parameters.Password = password;
                parameters.ChannelName = channelName;
                parameters.ConnectionName = hostName;
                parameters.ConnectionType = global::WMQ.ConnectionType.Client;
                parameters.QueueManager = queueManagerName;

                queueManager = parameters.GetConnection();

                // A null connection counts as a failure. This plain Exception is not an
                // MQException, so it passes the catch below unchanged.
                if (queueManager == null)
                {
                    throw new Exception("Failed to create WMQ queue manager. queueManager is null");
                }
                retmsg = "Connected Successfully";
                System.Diagnostics.Trace.WriteLine("Connection established");
            }
            catch (MQException ex)
            {
                throw new Exception(ex.Message);
            }
            return retmsg;
        }

        /// <summary>
        /// Writes messageString as one string-format message. The queue is opened for output only
        /// and closed again after the put.
        /// </summary>
        public void PutMessage(string queueName, string messageString, bool persistent)
        {
            CheckValidConnection();
            MQQueue queue = null;
            try
            {
                queue = queueManager.AccessQueue(queueName,
                    MQC.MQOO_OUTPUT |
                    MQC.MQOO_FAIL_IF_QUIESCING
                );
                var message = new MQMessage();
                message.WriteString(messageString);
                message.Format = MQC.MQFMT_STRING;
                if (persistent)
                {
                    message.Persistence = MQC.MQPER_PERSISTENT;
                }
                else
                {
                    message.Persistence = MQC.MQPER_NOT_PERSISTENT;
                }
                var putMessageOption = new MQPutMessageOptions();
                // Inside an active ambient System.Transactions transaction, the put is made under
                // syncpoint, so it stays uncommitted until the queue manager's unit of work
                // completes. If the queue manager reports no syncpoint support, the call throws
                // before putting anything.
                if (Transaction.Current != null && Transaction.Current.TransactionInformation.Status == TransactionStatus.Active)
                {
                    if (queueManager.SyncPointAvailability != MQC.MQSP_AVAILABLE)
                    {
                        throw new Exception("SyncPointAvailability = false");
                    }
                    Trace.WriteLine("Active transaction !!!!");
                    putMessageOption.Options = MQC.MQPMO_SYNCPOINT | MQC.MQPMO_FAIL_IF_QUIESCING;
                }
                else
                {
                    putMessageOption.Options = MQC.MQPMO_NO_SYNCPOINT | MQC.MQPMO_FAIL_IF_QUIESCING;
                }
                queue.Put(message, putMessageOption);
            }
            catch (MQException ex)
            {
                throw new Exception("PutMessage failed, Exception: " + ex.ToString());
            }
            finally
            {
                // queue stays null when AccessQueue threw, so there is nothing to close.
                if (queue != null)
                {
                    queue.Close();
                }
            }
        }

        /// <summary>
        /// Browses the first message without removing it, or returns null when the queue is empty.
        /// </summary>
        public MQMessage PeekMessage(string queueName)
        {
            CheckValidConnection();
            var queueMessage = new MQMessage();
            var getMessageOptions = new MQGetMessageOptions();
            // The queue is opened outside the try, so an MQException from opening it reaches the
            // caller unwrapped.
            var queue = queueManager.AccessQueue(queueName,
                MQC.MQOO_BROWSE |
                MQC.MQOO_FAIL_IF_QUIESCING
            );
            try
            {
                getMessageOptions.Options = MQC.MQGMO_BROWSE_FIRST;
                queue.Get(queueMessage, getMessageOptions);
                // ReadString moves the message's read position, so the returned message's data is
                // positioned at its end after this call.
                Console.WriteLine(queueMessage.ReadString(queueMessage.MessageLength));
            }
            catch (MQException ex)
            {
                // An empty queue yields null; any other MQ reason becomes a plain Exception naming
                // only the queue.
                if (ex.ReasonCode != MQC.MQRC_NO_MSG_AVAILABLE)
                {
                    throw new Exception(string.Format("Failed to peek 1st message on queue '{0}'", queueName));
                }
                queueMessage = null;
            }
            finally
            {
                queue.Close();
            }
            return queueMessage;
        }

        /// <summary>
        /// Every message of the queue in order, browsed (browse first, then browse next until none
        /// is left) and left on the queue.
        /// </summary>
        public List<MQMessage> BrowseMessages(string queueName)
        {
            CheckValidConnection();
            var messages = new List<MQMessage>();
            var getMessageOptions = new MQGetMessageOptions { Options = MQC.MQGMO_BROWSE_FIRST };
            var queue = queueManager.AccessQueue(queueName,
                MQC.MQOO_BROWSE |
                MQC.MQOO_FAIL_IF_QUIESCING
            );
            try
            {
                // The loop ends only through the no-message exception filtered below; any other
                // MQException leaves the method after the queue is closed. With three messages,
                // three Gets succeed and the fourth raises no-message, so three messages are
                // returned.
                while (true)
                {
                    var queueMessage = new MQMessage();
                    queue.Get(queueMessage, getMessageOptions);
                    messages.Add(queueMessage);
                    // After the first browse, each Get moves the browse cursor to the next
                    // message.
                    getMessageOptions.Options = MQC.MQGMO_BROWSE_NEXT;
                }
            }
            catch (MQException ex) when (ex.ReasonCode == MQC.MQRC_NO_MSG_AVAILABLE)
            {
            }
            finally
            {
                queue.Close();
            }
            return messages;
        }

        /// <summary>
        /// The queue's maximum depth (its MAXDEPTH attribute).
        /// </summary>
        public int QueueMaximumDepth(string queueName)
        {
            CheckValidConnection();
            // Opened for inquiry only, so reading the attribute does not touch any message.
            var queue = queueManager.AccessQueue(queueName, MQC.MQOO_INQUIRE | MQC.MQOO_FAIL_IF_QUIESCING);
            try
            {
                return queue.MaximumDepth;
            }
            finally
            {
                queue.Close();
            }
        }

        public MQMessage GetMessage(string queueName)
        {
            // Passes no options, so the overload below uses a default MQGetMessageOptions.
            return GetMessage(queueName, null);
        }

        /// <summary>
        /// This get is destructive, so the returned message is removed from the queue. The default
        /// options do not wait, and an empty queue therefore raises an MQException that is passed
        /// to the caller unchanged.
        /// </summary>
        public MQMessage GetMessage(string queueName, MQGetMessageOptions queueGetMessageOptions)
        {
            CheckValidConnection();
            if (queueGetMessageOptions == null)
            {
                queueGetMessageOptions = new MQGetMessageOptions();
            }
            MQMessage mqmessage = null;
            mqmessage = new MQMessage();
            var queue = queueManager.AccessQueue(queueName, MQC.MQOO_INPUT_AS_Q_DEF | MQC.MQOO_FAIL_IF_QUIESCING);
            try
            {
                queue.Get(mqmessage, queueGetMessageOptions);
            }
            finally
            {
                queue.Close();
            }
            return mqmessage;
        }

        public int QueueDepth(string queueName)
        {
            CheckValidConnection();
            int queueDepth = 0;
            try
            {
                // The queue is opened for input as well as inquiry. Any MQException from opening
                // the queue or reading its depth becomes a plain Exception carrying only the
                // message text.
                var queue = queueManager.AccessQueue(queueName,
                        MQC.MQOO_INPUT_AS_Q_DEF |
                        MQC.MQOO_INQUIRE |
                        MQC.MQOO_FAIL_IF_QUIESCING
                    );
                try
                {
                    queueDepth = queue.CurrentDepth;
                }
                finally
                {
                    queue.Close();
                }
            }
            catch (MQException exception)
            {
                throw new Exception("MQ Exception: " + exception.Message);
            }
            return queueDepth;
        }

        /// <summary>
        /// Protected so derived classes can apply the same not-connected check.
        /// </summary>
        protected void CheckValidConnection()
        {
            if (queueManager == null)
            {
                throw new InvalidOperationException("Call the Connect method before calling this method");
            }
        }

        /// <summary>
        /// Closes and then disconnects the manager and resets the field to null. When not
        /// connected, the call does nothing.
        /// </summary>
        public void Disconnect()
        {
            if (queueManager != null)
            {
                queueManager.Close();
                queueManager.Disconnect();
                queueManager = null;
            }
        }

    }
}
