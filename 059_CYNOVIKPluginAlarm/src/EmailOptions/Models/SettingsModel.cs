/*
 * Plugin-wide email settings: SMTP connection, sender, subject pattern, default recipients and the
 * five status send-on flags. The constructor values are the defaults that EmailAlarm.Settings
 * returns. They also fill in any property absent from deserialized JSON.
 */
using System.Collections.Generic;

namespace CYNOVIK.Plugin.Alarm.EmailOptions.Models
{
    public class SettingsModel
    {
        public SettingsModel()
        {
            WebClientURL = "http://localhost/IM/WebClient";
            Subject = "Status Report from Integration Manager - [{Customer} | {Environment}]";
            From = "info@mailhost.example";

            Server = "localhost";
            // Port 25 with SSL off gives a plain SMTP connection.
            Port = 25;
            EnableSSL = false;

            // Authentication starts off with both credentials empty; SendEmail still builds a
            // credential from them.
            UseAuthentication = false;
            Password = "";
            UserName = "";

            MailTo = new List<MailTo>();
            // Starts with one recipient. When the JSON supplies MailTo, LoadEmailSettings replaces
            // this list instead of appending to it.
            MailTo.Add(new MailTo { Address = "support@mailhost.example" });

            SendOnOK = true;
            SendOnWarning = true;
            SendOnError = true;
            SendOnUnavailable = true;
            SendOnSourceError = true;
        }
        public string WebClientURL { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public List<MailTo> MailTo { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public bool EnableSSL { get; set; }
        public bool UseAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public bool SendOnOK { get; set; }
        public bool SendOnWarning { get; set; }
        public bool SendOnError { get; set; }
        public bool SendOnUnavailable { get; set; }
        public bool SendOnSourceError { get; set; }
    }
}
