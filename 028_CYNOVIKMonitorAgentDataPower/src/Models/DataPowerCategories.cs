/*
 * Fixed ids 1 through 6 that tag the DataPower source's categories: the appliance itself, CPU,
 * memory, disk, services and notification rules.
 */
namespace CYNOVIK.MonitorAgent.DataPower.Models
{
    /// <summary>
    /// The source's category ids.
    /// </summary>
    public static class DataPowerCategories
    {
        public const int DataPower = 1;
        public const int Cpu = 2;
        public const int Memory = 3;
        public const int Disk = 4;
        public const int Service = 5;
        public const int NotificationRule = 6;
    }
}
