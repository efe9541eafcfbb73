namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Interfaces
{
    /* These elements have these */
    public interface IWarningCountThreshold
    {
        /* the warning threshold */
        int WarningThreshold
        {
            // Count limit that raises a warning.
            get; set;
        }

    } // end IWarningCountThreshold
    
} // end namespace
