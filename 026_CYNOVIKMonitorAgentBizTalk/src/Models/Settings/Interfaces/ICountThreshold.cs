namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Interfaces
{
    /* These elements have these */
    public interface ICountThreshold : IWarningCountThreshold
    {
        ///* the error threshold */
        int ErrorThreshold
        {
            // Count limit that raises an error, alongside the inherited warning limit.
            get; set;
        }

    } // end ICountThreshold

} // end namespace
