/*
 * Numeric category ids, one per kind of monitored item; 3 and 4 are not used, and since these are
 * properties, not constants, they cannot appear in switch case labels.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public static class WindowsServerCategories
    {
        public static int WindowsService => 1;
        public static int Disk => 2;
        public static int Memory => 5;
        public static int Cpu => 6;
        public static int CpuCore => 7;
        public static int Network => 8;
        public static int WindowsScheduledTask => 9;
        public static int WindowsServer => 10;
        public static int EventLog => 11;
        public static int Ping => 12;
    }
}
