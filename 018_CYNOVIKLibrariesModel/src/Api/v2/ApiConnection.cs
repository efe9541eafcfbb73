/*
 * Holds the base address and X-ApiKey needed to call a service. It is built from a
 * semicolon-separated connection string, from the two values directly, or from an Artifact. Every
 * constructor except the parameterless one rejects a missing value and appends a trailing slash to
 * Uri, so relative paths can be joined to it. ToString writes the same "Uri=...;X-ApiKey=..." form
 * that the string constructor reads back.
 */
using System;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    public class ApiConnection
    {
        public ApiConnection()
        {

        }

        public ApiConnection(string connectionString)
        {
            foreach (string setting in connectionString.Split(';'))
            {
                string settingTrimmed = setting.Trim();

                if (settingTrimmed.StartsWith("URI=", StringComparison.OrdinalIgnoreCase))
                    Uri = settingTrimmed.Substring(4);
                else if (settingTrimmed.StartsWith("X-ApiKey=", StringComparison.OrdinalIgnoreCase))
                    XApiKey = settingTrimmed.Substring(9);
            }

            if (Uri == null || XApiKey == null)
                throw new ArgumentException("ApiConnection requires a connection string with both URI and X-ApiKey");

            if (!Uri.EndsWith("/"))
               Uri = string.Format("{0}/", Uri);
        }

        public ApiConnection(string uri, string xApiKey)
        {
            XApiKey = xApiKey;
            Uri = uri;

            if (Uri == null || XApiKey == null)
                throw new ArgumentException("ApiConnection requires that both URI and X-ApiKey are set");

            if (!Uri.EndsWith("/"))
               Uri = string.Format("{0}/", Uri);
        }

        public ApiConnection(Core.Artifact artifact)
        {
            XApiKey = artifact.XApiKey;
            Uri = artifact.Uri;

            if (Uri == null || XApiKey == null)
                throw new ArgumentException("ApiConnection requires that both URI and X-ApiKey are set");

            if (!Uri.EndsWith("/"))
                Uri = string.Format("{0}/", Uri);
        }

        public string Uri
        {
            get;
            set;
        }

        public string XApiKey
        {
            get;
            set;
        }

        public ConnectionType ConnectionType
        {
            get
            {
                // A key containing "AuthenticationKey" in any case selects ServiceBusRelay.
                // XApiKey must be set before this is read.
                if (XApiKey.IndexOf("AuthenticationKey", StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return ConnectionType.ServiceBusRelay;

                return ConnectionType.Default;
            }
        }

        public int? Timeout
        {
            get;
            set;
        }

        public override string ToString()
        {
            return string.Format("Uri={0};X-ApiKey={1}", Uri, XApiKey);
        }

        /// <summary>
        /// A fresh GUID never contains "AuthenticationKey", so ConnectionType reads Default
        /// afterwards.
        /// </summary>
        public void GenerateNewXApiKey()
        {
            XApiKey = Guid.NewGuid().ToString();
        }

    }
}
