using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    /// <summary>
    /// Status of one monitored resource as an agent reports it. The order is the severity order the
    /// agents compare with (a higher value is worse), and Ok to Unavailable share their numbers with
    /// the Monitoring Service's MonitorStatusCode (OK = 0 ... UNAVAILABLE = 3).
    /// </summary>
    [DataContract]
    public enum ResourceStatusCode
    {
        [EnumMember]
        Ok = 0,
        [EnumMember]
        Warning = 1,
        [EnumMember]
        Error = 2,
        [EnumMember]
        Unavailable = 3,
        [EnumMember]
        Unknown = 4,
        [EnumMember]
        Critical = 5,

        // Other names the Log File Events, File Folder and Web Services agents give the same
        // states (not contract members): a late event, an unreachable server, a failed check.
        OK = Ok,
        Exception = Warning,
        Unreachable = Unavailable,
        ConnectionError = Unavailable,
        CheckFailed = Unknown,
        // Other names the queue agents give the same states (not contract members): a queue
        // monitor that cannot judge its settings, a queue above its warning quota.
        MonitorError = Unknown,
        Striking = Warning,
        // Other names the Windows Server agent gives the same states (not contract members).
        Good = Ok,
        Informal = Ok,
        Serious = Error,
        // Other names the BizTalk agent gives the same states (not contract members).
        Normal = Ok,
        Success = Ok,
        Failure = Error,
        SystemFailure = Unavailable,
        Undetermined = Unknown,
        // Other names the Dynamics CRM agent gives the same states (not contract members).
        GOOD = Ok,
        BAD = Error,
        SIGX_OK = Ok,
        SIGX_ATTENTION_REQUIRED = Warning,
        SIGX_FAILED = Error,
        SIGX_UNKNOWN = Unknown,
    }
}
