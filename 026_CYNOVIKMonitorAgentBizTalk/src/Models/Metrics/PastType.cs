namespace CYNOVIK.MonitorAgent.BizTalk.Models.Metrics
{
    /* instances can be either Hour, Day, Week */
    public enum PastType
    {
        /// <summary>
        /// Hour is the first member and therefore the default window.
        /// </summary>
        Hour,

        Day,

        Week
    }
       
} // end namespace
