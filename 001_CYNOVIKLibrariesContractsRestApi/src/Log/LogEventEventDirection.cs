using System;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Place in this bit-structured way to make is possible to check like
    /// "if (theEnum == (LogEventEventDirection.Incoming | LogEventEventDirection.Request))"
    /// </summary>
    [Flags]
    public enum LogEventEventDirection
    {
        /// <summary>
        /// Default is the "None" value of the LogEvent description.
        /// </summary>
        Default = 0,

        Incoming = 1 << 0,
        Outgoing = 1 << 1,

        Request = 1 << 2,
        Response = 1 << 3,

        /// <summary>
        /// An equality check only matches the exact combination. Use HasFlag when other bits such
        /// as External may be set.
        /// </summary>
        IncomingRequest = Incoming | Request,
        OutgoingRequest = Outgoing | Request,

        IncomingResponse = Incoming | Response,
        OutgoingResponse = Outgoing | Response,

        External = 1 << 4,
        /// <summary>
        /// Worked value: ExternalIncomingRequest = 16 | 1 | 4 = 21.
        /// </summary>
        ExternalIncoming = External | Incoming,
        ExternalIncomingRequest = External | IncomingRequest,
        ExternalIncomingResponse = External | IncomingResponse,

        ExternalOutgoing = External | Outgoing,
        ExternalOutgoingRequest = External | OutgoingRequest,
        ExternalOutgoingResponse = External | OutgoingResponse,

        Internal = 1 << 5,
        InternalIncoming = Internal | Incoming,
        InternalOutgoing = Internal | Outgoing,

        Process = 1 << 6,
        ProcessIncoming = Process | Incoming,
        /// <summary>
        /// ProcessOutgoing = 64 | 2 = 66. Json.NET writes flags as that number by default.
        /// </summary>
        ProcessOutgoing = Process | Outgoing,

        // The directions the Log API offers for events a service logs itself: sent, received,
        // both, a request/response pair seen from either side, failures, and publish/subscribe.
        ServiceLog = 1 << 7,
        Failed = 1 << 8,
        ServiceLog_Sent = ServiceLog | Outgoing,
        ServiceLog_Received = ServiceLog | Incoming,
        ServiceLog_Sent_Received = ServiceLog | Outgoing | Incoming,
        ServiceLog_Request_Response_Out = ServiceLog | OutgoingRequest | Response,
        ServiceLog_Request_Response_Out_Failed = ServiceLog_Request_Response_Out | Failed,
        ServiceLog_Request_Response_In = ServiceLog | IncomingRequest | Response,
        ServiceLog_Request_Response_In_Failed = ServiceLog_Request_Response_In | Failed,
        ServiceLog_Failed = ServiceLog | Failed,
        ServiceLog_Publish = ServiceLog | Process | Outgoing,
        ServiceLog_Subscribe = ServiceLog | Process | Incoming
    }
}
