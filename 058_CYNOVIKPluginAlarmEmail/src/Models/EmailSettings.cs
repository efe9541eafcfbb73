/*
 * Flat holder for the SMTP and mail options LoadEmailSettings copies out of the settings JSON; its
 * property names differ from the JSON keys, so the mapping lives entirely in that method.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Plugin.Alarm.Email.Models
{
    public class EmailSettings
    {
        public int SMTPPort { get; set; }
        public bool SMTPEnableSSL { get; set; }
        public bool SMTPUseDefaultCredentials { get; set; } 
        public string SMTPServer { get; set; }
        public string SMTPUserName { get; set; }
        public string SMTPPassword { get; set; }
        public string EmailSubject { get; set; }
        public string EmailFrom { get; set; }
        public string WebClientURL { get; set; }
        public string MailToUseInTesting { get; set; }
    }
}
