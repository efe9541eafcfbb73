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
        Critical = 5
    }
}
