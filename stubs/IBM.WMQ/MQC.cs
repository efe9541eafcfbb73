// Stands in for the IBM MQ classes for .NET (IBM.WMQ), which neither Debian nor the package registry serves.
// Queue managers and their queues are kept in a folder on this machine (see MQQueueManager.cs).
namespace IBM.WMQ
{
    /// <summary>
    /// The constants the callers use, with IBM MQ's values.
    /// </summary>
    public static class MQC
    {
        public const string USER_ID_PROPERTY = "userID";
        public const string PASSWORD_PROPERTY = "password";
        public const string TRANSPORT_PROPERTY = "transport";
        public const string TRANSPORT_MQSERIES_MANAGED = "MQSeries Managed Client";
        public const string CHANNEL_PROPERTY = "channel";
        public const string HOST_NAME_PROPERTY = "hostname";
        public const string PORT_PROPERTY = "port";
        public const string CONNECT_OPTIONS_PROPERTY = "connectOptions";

        public const int MQCNO_RECONNECT_Q_MGR = 0x04000000;

        public const int MQOO_INPUT_AS_Q_DEF = 0x00000001;
        public const int MQOO_OUTPUT = 0x00000010;
        public const int MQOO_BROWSE = 0x00000008;
        public const int MQOO_INQUIRE = 0x00000020;
        public const int MQOO_FAIL_IF_QUIESCING = 0x00002000;

        public const int MQPMO_SYNCPOINT = 0x00000002;
        public const int MQPMO_NO_SYNCPOINT = 0x00000004;
        public const int MQPMO_FAIL_IF_QUIESCING = 0x00002000;

        public const int MQGMO_BROWSE_FIRST = 0x00000010;
        public const int MQGMO_BROWSE_NEXT = 0x00000020;

        public const int MQSP_AVAILABLE = 1;

        public const int MQPER_NOT_PERSISTENT = 0;
        public const int MQPER_PERSISTENT = 1;

        public const string MQFMT_STRING = "MQSTR   ";

        public const int MQCC_FAILED = 2;
        public const int MQRC_NO_MSG_AVAILABLE = 2033;
        public const int MQRC_UNKNOWN_OBJECT_NAME = 2085;
        public const int MQRC_Q_MGR_NAME_ERROR = 2058;
    }
}
