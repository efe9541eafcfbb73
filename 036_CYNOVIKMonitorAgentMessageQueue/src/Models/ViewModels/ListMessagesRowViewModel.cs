using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using System;
using System.Web;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels
{
    /// <summary>
    /// One message row in the list. Time and Size hold display text already formatted, and DateTime
    /// keeps the raw value.
    /// </summary>
    public class ListMessagesRowViewModel
    {
        public string MessageId;

        public string Label;

        public ResourceStatusCode StatusCode;

        public string Time;

        public DateTime DateTime;

        public string Overtime;

        public string Size;

        public string LogText;

        #region Properties

        /// <summary>
        /// The id is URL-encoded so that ids with reserved characters survive being put in a link.
        /// System.Net's encoder: Mono's System.Web one swaps the process's configuration system for
        /// the web one outside a web host, and the app settings are lost (seen under the test host).
        /// </summary>
        public string MessageIdEncoded
        {
            get { return System.Net.WebUtility.UrlEncode(MessageId); }
        }

        /// <summary>
        /// Maps the status to a label; any other status, including OK, gives an empty string.
        /// </summary>
        public string State
        {
            get
            {
                if (StatusCode == ResourceStatusCode.Warning)
                {
                    return "Warning";
                }
                else if (StatusCode == ResourceStatusCode.Error)
                {
                    return "Error";
                }
                else if (StatusCode == ResourceStatusCode.Unavailable)
                {
                    return "Unavailable";
                }
                else return "";
            }
        }

        /// <summary>
        /// Font Awesome classes for the status. Unavailable uses the error glyph without a colour
        /// class, and other statuses get no icon.
        /// </summary>
        public string Icon
        {
            get
            {
                if (StatusCode == ResourceStatusCode.Warning)
                {
                    return "fa-exclamation-triangle ico-warning";
                }
                else if (StatusCode == ResourceStatusCode.Error)
                {
                    return "fa-times-circle ico-danger";
                }
                else if (StatusCode == ResourceStatusCode.Unavailable)
                {
                    return "fa-times-circle";
                }

                return string.Empty;
            }
        }

        #endregion
    }
}
