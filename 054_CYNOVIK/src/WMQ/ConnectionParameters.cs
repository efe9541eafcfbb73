/*
 * Holds the settings for one queue manager connection and opens an IBM MQ queue manager from them.
 * The constructor fills every string with an empty value. A slash-separated short string can fill
 * the type and names, and Clone makes a shallow copy. GetConnection builds a property table from
 * the credentials and connection type, sets static MQEnvironment values shared by the whole
 * process, and then constructs the MQQueueManager.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace WMQ
{
	[Serializable()]
	public class ConnectionParameters : ICloneable
	{
		[DataMember]
		[ReadOnly(true)]
		public ConnectionType ConnectionType;

		[DataMember]
		[ReadOnly(true)]
		public String QueueManager;

		[DataMember]
		[ReadOnly(true)]
		public String ChannelName;

		[DataMember]
		[ReadOnly(true)]
		public String ConnectionName;

		[DataMember]
		[ReadOnly(true)]
		public Int32 Options;

		[DataMember]
		public Int32 SharingConversations;

		[DataMember]
		[ReadOnly(true)]
		public String Username;

		[DataMember]
		[Browsable(false)]
		[ReadOnly(true)]
		public String Password;

		[DataMember]
		[ReadOnly(true)]
		public String Description;

		[DataMember]
		[ReadOnly(true)]
		public DateTime LastUsed;

		public ConnectionParameters()
		{
			ConnectionType = ConnectionType.Server;
			QueueManager = "";
			ChannelName = "";
			ConnectionName = "";
			Options = 0;
			SharingConversations = 1;
			Username = "";
			Password = "";
			Description = "";
			LastUsed = DateTime.MinValue;
		}
		
		static public ConnectionParameters BuildFromShortString(String shortSring)
		{
			ConnectionParameters p = new ConnectionParameters();
			// Empty segments are dropped, so "Client//QM1/CH1/host" still yields Client, QM1, CH1
			// and host. Enum.Parse throws on a name that is not a ConnectionType member.
			String[] splitted = shortSring.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			p.ConnectionType = (ConnectionType)Enum.Parse(typeof(ConnectionType), splitted[0]);
			p.QueueManager = splitted[1];

			// A Server string keeps an empty channel and connection name even when more parts
			// follow.
			if (splitted.Length > 2 && p.ConnectionType != ConnectionType.Server)
			{
				p.ChannelName = splitted[2];
				p.ConnectionName = splitted[3];
			}

			return p;
		}

		public object Clone()
		{
			// Strings are immutable, so a shallow copy is enough to keep the two objects
			// independent.
			return MemberwiseClone();
		}

		public IBM.WMQ.MQQueueManager GetConnection()
		{
			IBM.WMQ.MQQueueManager qMgr = null;
			System.Collections.Hashtable prop = new System.Collections.Hashtable();
			bool userDataInProp = false;

			// Credentials go into the table only when both the user and password are non-empty.
			if (!String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(Password))
			{
				userDataInProp = true;
				prop.Add(IBM.WMQ.MQC.USER_ID_PROPERTY, Username);
				prop.Add(IBM.WMQ.MQC.PASSWORD_PROPERTY, Password);
			}

			// MQEnvironment is static, so this setting applies to every connection made later in
			// the process.
			IBM.WMQ.MQEnvironment.SharingConversations = this.SharingConversations;

			if (this.ConnectionType == ConnectionType.Server)
			{
				// Clears channel and host values left by earlier calls so they do not affect a
				// bindings connection.
				IBM.WMQ.MQEnvironment.Channel = null;
				IBM.WMQ.MQEnvironment.Hostname = null;

				prop.Add(IBM.WMQ.MQC.TRANSPORT_PROPERTY, "MQSeries Bindings");
				qMgr = new IBM.WMQ.MQQueueManager(QueueManager, prop);
			}
			else if (this.ConnectionType == ConnectionType.DefaultClient)
			{
				prop.Add(IBM.WMQ.MQC.TRANSPORT_PROPERTY, "MQSeries Client");

				IBM.WMQ.MQEnvironment.Channel = null;
				IBM.WMQ.MQEnvironment.Hostname = null;

				// An empty name selects the default queue manager.
				qMgr = new IBM.WMQ.MQQueueManager("", prop);
			}
			else if (this.ConnectionType == ConnectionType.Client)
			{
				// Only Client also sends a user with an empty password, a case the earlier check
				// skipped.
				if (!String.IsNullOrEmpty(Username) && !userDataInProp)
				{
					prop.Add(IBM.WMQ.MQC.USER_ID_PROPERTY, Username);
					prop.Add(IBM.WMQ.MQC.PASSWORD_PROPERTY, Password);
				}

				prop.Add(IBM.WMQ.MQC.TRANSPORT_PROPERTY, "MQSeries Client");
				prop.Add(IBM.WMQ.MQC.CHANNEL_PROPERTY, ChannelName);
				prop.Add(IBM.WMQ.MQC.HOST_NAME_PROPERTY, ConnectionName);
				qMgr = new IBM.WMQ.MQQueueManager(QueueManager, prop);
			}
			else if (this.ConnectionType == ConnectionType.ManagedClient)
			{
				prop.Add(IBM.WMQ.MQC.TRANSPORT_PROPERTY, "MQSeries Managed Client");
				prop.Add(IBM.WMQ.MQC.CHANNEL_PROPERTY, ChannelName);
				prop.Add(IBM.WMQ.MQC.HOST_NAME_PROPERTY, ConnectionName);

				qMgr = new IBM.WMQ.MQQueueManager(QueueManager, prop);
			}
			else if (this.ConnectionType == ConnectionType.ClientXA)
			{
				prop.Add(IBM.WMQ.MQC.TRANSPORT_PROPERTY, "MQSeries XA Client");
				prop.Add(IBM.WMQ.MQC.CHANNEL_PROPERTY, ChannelName);
				prop.Add(IBM.WMQ.MQC.HOST_NAME_PROPERTY, ConnectionName);

				qMgr = new IBM.WMQ.MQQueueManager(QueueManager, prop);
			}
			else
			{
				// None, DefaultClientXA and ManagedServer all end here.
				throw new Exception("Unknown connection type specified.");
			}

			return qMgr;
		}
	}
}
