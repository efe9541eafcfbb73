/*
 * Per-view alarm options whose defaults defer to the plugin-wide settings. An empty recipient list
 * and UseDefaultSendOn set to true mean both recipients and status flags come from SettingsModel
 * until changed.
 */
using System.Collections.Generic;

namespace CYNOVIK.Plugin.Alarm.EmailOptions.Models
{
    public class OptionsModel
    {
        public OptionsModel()
        {
            MailTo = new List<MailTo>();

            UseDefaultSendOn = true;
            // These flags start true but are ignored while UseDefaultSendOn is true.
            SendOnOK = true;
            SendOnWarning = true;
            SendOnError = true;
            SendOnUnavailable = true;
            SendOnSourceError = true;
        }
        public List<MailTo> MailTo { get; set; }

        public bool UseDefaultSendOn { get; set; }
        public bool SendOnOK { get; set; }
        public bool SendOnWarning { get; set; }
        public bool SendOnError { get; set; }
        public bool SendOnUnavailable { get; set; }
        public bool SendOnSourceError { get; set; }
    }
}
