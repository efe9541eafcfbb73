namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Values 7–9 are unused; the two-way members start at 10. None and Unknown are negative, so
    /// Receive (0) is the default.
    /// </summary>
    public enum Direction
    {
        None = -2,

        Unknown = -1,

        Undefined = Unknown,

        Receive = 0,

        Send = 1,

        ReceiveFirst = 2,

        SendLast = 3,

        ReceiveLast = 4,

        SendFirst = 5,

        /// <summary>
        /// All is a single value, not a bit combination, so it cannot be tested with bitwise AND.
        /// </summary>
        All = 6,

        /// <summary>
        /// A request is the first receive of an interchange and a reply the first send; the
        /// internal ones are the last.
        /// </summary>
        Request = ReceiveFirst,
        InternalRequest = ReceiveLast,
        Reply = SendFirst,
        InternalReply = SendLast,

        TwoWayReceive = 10,

        TwoWaySend = 11,

        /// <summary>
        /// A service's message flow between consumer and provider, as the baseline converter
        /// sets it.
        /// </summary>
        Out = 12,

        Bidirectional = 13,

        Both = 14,

        ConsumerToProvider = 15,

        ProviderToConsumer = 16,

        /// <summary>
        /// Endpoint kinds the Logging Service's exchange-pattern rules treat with Send and Receive:
        /// a send whose address is derived at run time, and an HTTP/SOAP receive.
        /// </summary>
        AddressDerivation = 17,

        HttpSoap = 18
    }
}
