/*
 * Defines two enums marked as data contracts so their named members serialize: an endpoint
 * direction and a log outcome.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    [DataContract]
    public enum EndPointDirection
    {
        [EnumMember]
        Receive,
        [EnumMember]
        Send
    }

    [DataContract]
    public enum LogStatus
    {
        [EnumMember]
        Ok,
        [EnumMember]
        Error
    }

}
