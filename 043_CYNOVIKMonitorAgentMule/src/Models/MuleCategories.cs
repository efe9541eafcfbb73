/*
 * Fixed integer codes 1 to 5 for the server, application, connector, endpoint and flow categories,
 * exposed as static getter-only properties that always return the same constant.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models
{
    public static class MuleCategories
    {
        #region Fields

        public static int Server
        {
            get { return 1; }
        }

        public static int Application
        {
            get { return 2; }
        }

        public static int Connector
        {
            get { return 3; }
        }

        public static int EndPoint
        {
            get { return 4; }
        }

        public static int Flow
        {
            get { return 5; }
        }

        #endregion Fields
    }
}
