namespace CYNOVIK.Libraries.Model.Config
{
    public enum AlarmTriggerTypes
    {
        MonitorViewState,
        ResourceState,
        /// <summary>
        /// Fires on every pass that touches the monitor view, even without a status change.
        /// </summary>
        UdpHighFrequency
    }
}
