namespace VALRITO.Models.Generic.Windows.Services
{
    /// <summary>The state of a Windows service, numbered as the Service Control Manager numbers them.</summary>
    public enum WindowsServiceStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
