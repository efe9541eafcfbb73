namespace VALRITO.Models.Generic.Base.SQL
{
    /// <summary>
    /// A SQL Server data source as written in a connection string: "host", "host\instance",
    /// "host,port" or "host\instance,port". Cast a string to it to read its parts; it converts
    /// back to the text it was made from.
    /// </summary>
    public class ServerInstance
    {
        private readonly string dataSource;

        public ServerInstance(string dataSource)
        {
            this.dataSource = (dataSource ?? string.Empty).Trim();
        }

        public static implicit operator ServerInstance(string dataSource)
        {
            return dataSource == null ? null : new ServerInstance(dataSource);
        }

        public static implicit operator string(ServerInstance serverInstance)
        {
            return serverInstance == null ? null : serverInstance.dataSource;
        }

        /// <summary>
        /// The data source without its ",port" part, e.g. "host\instance".
        /// </summary>
        public string ToStringWithoutPortConfig()
        {
            int comma = dataSource.IndexOf(',');
            return comma < 0 ? dataSource : dataSource.Substring(0, comma).Trim();
        }

        /// <summary>
        /// The machine part, e.g. "host" for "host\instance,1433".
        /// </summary>
        public string GetHost()
        {
            string server = ToStringWithoutPortConfig();
            int backslash = server.IndexOf('\\');
            return backslash < 0 ? server : server.Substring(0, backslash);
        }

        /// <summary>
        /// The named instance, e.g. "instance" for "host\instance,1433"; empty for a default
        /// instance.
        /// </summary>
        public string GetInstance()
        {
            string server = ToStringWithoutPortConfig();
            int backslash = server.IndexOf('\\');
            return backslash < 0 ? string.Empty : server.Substring(backslash + 1);
        }

        public bool HasInstance()
        {
            return GetInstance().Length > 0;
        }

        public override string ToString()
        {
            return dataSource;
        }
    }
}
