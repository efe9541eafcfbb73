/*
 * Holds the category display strings used for Mule resources and a Protocol enum with explicit
 * values.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models
{
    public static class MuleCategoryName
    {
        public const string Server = "Server";
        public const string Application = "Application";
        public const string Connector = "Connector";
        /// <summary>
        /// Unlike the other names, this one contains a space.
        /// </summary>
        public const string EndPoint = "End Point";
        public const string Flow = "Flow";
    }

    public enum Protocol
    {
        JSON = 0,
        SSH=1,
        Telnet=2,
    }
}
