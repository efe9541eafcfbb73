namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Specifies the direction of the graph edge
    /// </summary>
    public enum LogEventEndPointDirection
    {
        /// <summary>
        /// Log events serialize these as numbers, while bindings write the names. So changing a
        /// number or a name breaks stored data.
        /// </summary>
        None = -2,	//Unknown No-direction endpoints and edges (e.g. processes within one end point)
        Unknown = -1,	//Unknown Direction endpoints and edges
        Receive = 0,    //Edge Node (Origination), starts with Receive
        Send = 1,    //Edge Destination (Destination)
        TwoWayReceive = 10,   //Edge Receive part of a two-way communication
        TwoWaySend = 11,   //Edge Send part of a two-way communication
    }
}
