using System;

namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// Direction of a logged event. In and Out are the base directions (the same bits as Incoming
    /// and Outgoing of the log event contract); message processing adds one of the refining bits
    /// to a BizTalk event, e.g. In | ReceiveIn.
    /// </summary>
    [Flags]
    public enum EventDirection
    {
        /// <summary>
        /// Unknown is 0, so HasFlag(Unknown) is true for every value. Compare with == instead.
        /// </summary>
        Unknown = 0,

        In = 1 << 0,
        Out = 1 << 1,

        ReceiveIn = 1 << 2,
        ReceiveOut = 1 << 3,
        SendOut = 1 << 4,
        UnknownOut = 1 << 5,
        SendOut_SolicitResponse_Response = 1 << 6,
        ReceiveIn_ReceivePipeline = 1 << 7,

        UnknownOutgoing = In | UnknownOut,
        SendOutgoing = Out | SendOut
    }
}
