/*
 * Display row for one file: name, path, time values, overtime and size text. State and Icon are
 * derived from StatusCode.
 */
using System;
using System.Web;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels
{

    public class FileRowViewModel
    {
        public string Name;
        public string FullPath;
        public string FullPathEncoded
        {
            get
            {
                // Encodes the path on each read, so it always reflects the current FullPath; for
                // example, spaces become plus signs.
                return HttpUtility.UrlEncode(FullPath);
            }
        }

        public CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode StatusCode;
        public string State
        {
            get
            {
                // Only Warning, Error and Unavailable get a label; any other status shows an empty
                // string.
                if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Warning)
                {
                    return "Warning"; 
                }
                else if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Error)
                {
                    return "Error"; 
                }
                else if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Unavailable)
                {
                    return "Unavailable"; 
                }
                else
                {
                    return "";
                }
            }
        }

        public string Icon
        {
            get
            {
                // Returns CSS class strings for the row icon. Error and Unavailable share the same
                // base icon, with Error adding a danger class, and other statuses get no classes.
                if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Warning)
                {
                    return "fa-exclamation-triangle ico-warning";
                }
                else if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Error)
                {
                    return "fa-times-circle ico-danger";
                }
                else if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Unavailable)
                {
                    return "fa-times-circle";
                }
                else
                {
                    return string.Empty;
                }
            }

        }

        /// <summary>
        /// Time, Overtime and Size are held as strings beside the raw DateTime value.
        /// </summary>
        public string Time;
        public System.DateTime DateTime;
        public string Overtime;
        public string Size;

    }
}
