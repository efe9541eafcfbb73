/*
 * Default settings shape: the constructor fills every property with a starting value, and the
 * plugin's Settings property serializes a fresh instance to give the host its default JSON.
 * Property names equal the JSON keys LoadEmailSettings reads and the schema field keys.
 */
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;

namespace CYNOVIK.Plugin.Alarm.Email.Models
{
    public class SettingsModel
    {
        public SettingsModel()
        {
            this.WebClientURL = "http://localhost/IM/WebClient";
            this.Subject = "Status Report from Integration Manager - [{Customer} | {Environment}]";
            this.From = "info@vendor-mail.example";
            this.Server = "localhost";
            this.Port = 25;
            this.EnableSSL = false;
            // Booleans serialize as JSON true or false, which LoadEmailSettings reads back as the
            // strings True and False.
            this.UseAuthentication = false;
            this.Password = "";
            this.UserName = "";
            this.TestMailTo = "support@vendor-mail.example";
        }

        public string WebClientURL { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public bool EnableSSL { get; set; }
        public bool UseAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string TestMailTo { get; set; }
    }
}
