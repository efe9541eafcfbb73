namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    /// <summary>
    /// How a free-space limit is read: off, a fixed amount, or a percentage.
    /// </summary>
    public enum FreeEvaluationType
    {
        None = 0,
        Fixed = 1,
        Percent = 2,
        // The name the settings schema gives Fixed: limits in megabytes.
        Megabyte = Fixed
    }
}
