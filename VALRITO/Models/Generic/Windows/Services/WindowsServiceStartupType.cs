namespace VALRITO.Models.Generic.Windows.Services
{
    /// <summary>How a Windows service starts, numbered as the Service Control Manager's start types.</summary>
    public enum WindowsServiceStartupType
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }
}
