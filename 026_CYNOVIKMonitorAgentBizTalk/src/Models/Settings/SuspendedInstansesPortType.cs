namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings
{
    /* Can only be Receive Port or Send Port */
    public enum SuspendedInstansesPortType
    {
        /// <summary>
        /// Receive is the default value of this type.
        /// </summary>
        Receive,

        Send
    }

} // end namespace
