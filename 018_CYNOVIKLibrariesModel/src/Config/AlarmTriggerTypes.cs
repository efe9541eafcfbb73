namespace CYNOVIK.Libraries.Model.Config
{
    public enum AlarmTriggerTypes
    {
        MonitorViewState,
        ResourceState
    }
}
