/*
 * Implements an alarm plugin that turns an alarm object into HTML email. Callers pass settings as
 * a JSON string; LoadEmailSettings copies it into the shared _emailSettings field, and each
 * execute method calls it first, so every send uses the settings of its own call. ExecuteAlarm
 * mails each distinct user with an address across the alarm's monitor views, while
 * ExecuteTestAlarm sends one mail to the configured test address. Both build the subject the same
 * way, render the body by applying the stylesheet's XSLT to the alarm's XML, and hand off to
 * SendEmail, which performs the SMTP delivery.
 */
using System;
using System.Diagnostics;
using System.Linq;

using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Plugin.Alarm.Email.Helpers;
using CYNOVIK.Plugin.Alarm.Email.Models;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace CYNOVIK.Plugin.Alarm.Email
{
    public sealed class EmailAlarm : CYNOVIK.Libraries.Plugins.Core.Alarms.AlarmPlugin
    {
        /// <summary>
        /// Stylesheet exposed to the host and used whenever an execute call receives a null
        /// stylesheet.
        /// </summary>
        private LightStylesheet _defaultStylesheet;
        /// <summary>
        /// Created once and overwritten by each LoadEmailSettings call; the execute methods read it
        /// only after reloading it.
        /// </summary>
        private EmailSettings _emailSettings = new EmailSettings();

        public EmailAlarm()
            : base()
        {
            _defaultStylesheet = StylesheetHelper.defaultStylesheet;
        }

        #region Override Properties
        public override System.Guid PluginGUID
        {
            // Fixed identifier returned on every call, so the host always sees the same plugin
            // identity.
            get { return System.Guid.Parse("6188EF88-96E6-4ce8-8460-02F5B369B87D"); }
        }
        public override string Name
        {
            get { return "Email"; }
        }

        public override string Description
        {
            get { return "Sends an email to all users that have access to the view whenever the view's status changes."; }
        }

        public override string Version
        {
            // Reads the file version of the assembly containing this class from its file on disk.
            get { return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion; }
        }

        public override bool UsingStylesheet
        {
            get { return true; }
        }

        public override LightStylesheet Stylesheet
        {
            get { return _defaultStylesheet; }
        }

        public override string Settings
        {
            get
            {
                // Default settings: a fresh SettingsModel serialized to compact JSON, whose keys
                // are the ones LoadEmailSettings reads back.
                SettingsModel settings = new SettingsModel();
                JObject o = JObject.FromObject(settings);
                return o.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Gets schema of instances of the this Plugin's settings object
        /// </summary>
        /// <remarks>Its assumed that the schema is a json string containing IM.Libraries.Model.AutoFields items</remarks>
        public override string SettingsSchema
        {
            get { return SchemaJsonHelper.GetSettingsSchema(); }
        }
        #endregion

        /// <summary>
        /// Parses the JSON settings and copies each field into _emailSettings; the returned
        /// SettingsModel is a fresh default and does not carry the parsed values.
        /// </summary>
        public SettingsModel LoadEmailSettings(string jsonSettings)
        {
            JToken json = JToken.Parse(jsonSettings);

            // The shared field survives between calls, so these flags are reset first; otherwise a
            // true left from an earlier call would persist when the new JSON has them off.
            _emailSettings.SMTPPort = 25;
            _emailSettings.SMTPEnableSSL = false;
            _emailSettings.SMTPUseDefaultCredentials = false;

            _emailSettings.WebClientURL = (string)json.SelectToken("WebClientURL");
            _emailSettings.EmailSubject = (string)json.SelectToken("Subject");
            _emailSettings.EmailFrom = (string)json.SelectToken("From");
            _emailSettings.MailToUseInTesting = (string)json.SelectToken("TestMailTo");
            _emailSettings.SMTPServer = (string)json.SelectToken("Server");
            _emailSettings.SMTPPort = (int)json.SelectToken("Port");
            // A JSON boolean true converts to the string True, which matches; the comparison is
            // case-sensitive, so a string value of true in lower case leaves SSL off, as does a
            // missing key.
            if (string.Compare((string)json.SelectToken("EnableSSL"), "True") == 0)
            {
                _emailSettings.SMTPEnableSSL = true;
            }
            if (string.Compare((string)json.SelectToken("UseAuthentication"), "True") == 0)
            {
                // With authentication on, the user name and password are read; otherwise both
                // become empty strings, which SendEmail still wraps in a credential.
                _emailSettings.SMTPUseDefaultCredentials = true;
                _emailSettings.SMTPUserName = (string)json.SelectToken("UserName");
                _emailSettings.SMTPPassword = (string)json.SelectToken("Password");
            }
            else
            {
                _emailSettings.SMTPUserName = "";
                _emailSettings.SMTPPassword = "";
            }

            // Ensures a trailing slash, so a value ending in WebClient gains one and a value
            // already ending in a slash is left alone; Last throws if the URL is empty or missing.
            if (_emailSettings.WebClientURL.Last<char>() != '/')
            {
                _emailSettings.WebClientURL += "/";
            }

            return new SettingsModel();
        }

        /// <summary>
        /// Blank or whitespace input yields the default settings JSON; any other input is returned
        /// unchanged, without being parsed or validated.
        /// </summary>
        public override string UpdateSettings(string settings)
        {
            #region check is settings are not empty and return default
            if (string.IsNullOrWhiteSpace(settings))
            {
                return Settings;
            }
            #endregion

            return settings;
        }

        /// <summary>
        /// Sends one mail per distinct recipient; the settings must parse, as LoadEmailSettings
        /// runs before anything else.
        /// </summary>
        public override void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings)
        {
            LoadEmailSettings(settings);

            // Flattens the users of all monitor views, drops those without a mail address and
            // removes duplicates as LightUserComparer defines them, so a user in several views
            // gets one mail.
            var distinctUsers = alarm.MonitorViews
                                .SelectMany(mv => mv.Users.ToList())
                                .Where(u => !string.IsNullOrEmpty(u.MailAddress))
                                .Distinct(new LightUserComparer()).ToList();

            if (stylesheet == null)
            {
                stylesheet = this._defaultStylesheet;
            }

            EmailModel emailModel = new EmailModel();
            // Fills the subject placeholders, e.g. a pattern Report [{Customer} | {Environment}]
            // with customer North and environment Prod becomes Report [North | Prod].
            emailModel.Title = _emailSettings.EmailSubject.Replace("{Customer}", alarm.Customer).Replace("{Environment}", alarm.Environment).Replace("{Version}", alarm.Version);
            emailModel.WebClientURL = _emailSettings.WebClientURL;
            emailModel.IMVersion = alarm.Version;

            // Copied onto the alarm, trailing slash included, before ToXml is called inside the
            // loop below.
            alarm.WebClientUrl = _emailSettings.WebClientURL;

            foreach (LightUser user in distinctUsers)
            {
                string to = user.MailAddress;
                string subject = emailModel.Title;

                // Suffixes stack in a fixed order: a view with status 2 or higher adds errors, a
                // view with status 1 adds warnings, and a trial adds the expiry date, e.g. Report
                // - With Errors - With Warnings when both kinds of view exist.
                if (alarm.MonitorViews.Any(mv => mv.StatusCode.StatusCode >= 2))
                {
                    subject = string.Format("{0} - With Errors", subject);
                }
                if (alarm.MonitorViews.Any(mv => mv.StatusCode.StatusCode == 1))
                {
                    subject = string.Format("{0} - With Warnings", subject);
                }
                if (alarm.ProductStatus.IsTrial)
                {
                    subject = string.Format("{0} - Integration Manager Trial expires {1}", subject, alarm.ProductStatus.ExpirationDate);
                }


                try
                {
                    // The body is the alarm's XML transformed by the stylesheet's XSLT and is sent
                    // as HTML.
                    string message = alarm.TransformMessage(stylesheet.XSLT, alarm.ToXml());

                    SendEmail(smtpPort: _emailSettings.SMTPPort,
                        smtpEnableSSL: _emailSettings.SMTPEnableSSL,
                        smtpUseDefaultCredentials: _emailSettings.SMTPUseDefaultCredentials,
                        emailFrom: _emailSettings.EmailFrom,
                        smtpServer: _emailSettings.SMTPServer,
                        smtpUserName: _emailSettings.SMTPUserName,
                        smtpPassword: _emailSettings.SMTPPassword,
                        to: to,
                        subject: subject,
                        message: message);
                }
                catch (Exception ex)
                {
                    // The failure is traced and rethrown, which ends the loop, so recipients after
                    // the failing one receive no mail.
                    Trace.WriteLine(ex.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends a single mail to the configured test address instead of the view users; null
        /// settings are rejected up front, before anything is loaded.
        /// </summary>
        public override void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("Email Plugin: parameter 'settings' was null but must be set!");
            }
            LoadEmailSettings(settings);

            if (stylesheet == null)
            {
                stylesheet = this._defaultStylesheet;
            }

            EmailModel emailModel = new EmailModel();
            emailModel.Title = _emailSettings.EmailSubject.Replace("{Customer}", alarm.Customer).Replace("{Environment}", alarm.Environment).Replace("{Version}", alarm.Version);
            emailModel.WebClientURL = _emailSettings.WebClientURL;
            emailModel.IMVersion = alarm.Version;

            string subject = emailModel.Title;

            if (alarm.MonitorViews.Any(mv => mv.StatusCode.StatusCode >= 2))
            {
                subject = string.Format("{0} - With Errors", subject);
            }
            if (alarm.MonitorViews.Any(mv => mv.StatusCode.StatusCode == 1))
            {
                subject = string.Format("{0} - With Warnings", subject);
            }
            if (alarm.ProductStatus.IsTrial)
            {
                subject = string.Format("{0} - Integration Manager Trial expires {1}", subject, alarm.ProductStatus.ExpirationDate);
            }

            // The test prefix goes in front of the finished subject, e.g. [TEST] - Report - With
            // Warnings.
            subject = string.Format("[TEST] - {0}", subject);

            try
            {
                // MailAddressCollection.Add accepts a comma-separated list, so this setting may
                // name several receivers.
                string to = _emailSettings.MailToUseInTesting;
                string message = alarm.TransformMessage(stylesheet.XSLT, alarm.ToXml());

                SendEmail(smtpPort: _emailSettings.SMTPPort,
                    smtpEnableSSL: _emailSettings.SMTPEnableSSL,
                    smtpUseDefaultCredentials: _emailSettings.SMTPUseDefaultCredentials,
                    emailFrom: _emailSettings.EmailFrom,
                    smtpServer: _emailSettings.SMTPServer,
                    smtpUserName: _emailSettings.SMTPUserName,
                    smtpPassword: _emailSettings.SMTPPassword,
                    to: to,
                    subject: subject,
                    message: message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// Builds one HTML mail in UTF-8 and delivers it through an SMTP client configured from the
        /// given values; any failure is traced and rethrown to the caller.
        /// </summary>
        private static void SendEmail(int smtpPort,
                                    bool smtpEnableSSL,
                                    bool smtpUseDefaultCredentials,
                                    string emailFrom,
                                    string smtpServer,
                                    string smtpUserName,
                                    string smtpPassword,
                                    string to,
                                    string subject,
                                    string message)
        {
            try
            {
                //Create the MailMessage with the data supplied
                var mail = new System.Net.Mail.MailMessage();

                //Set the Subject of the Email
                mail.Subject = subject;

                //Set the body of the Mail
                mail.Body = message;

                //State that the mail is HTML format
                mail.IsBodyHtml = true;

                //Set the From email address
                mail.From = new System.Net.Mail.MailAddress(emailFrom);

                // Configure Encoding for messages 
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                mail.SubjectEncoding = System.Text.Encoding.UTF8;

                //Add a mail to address 
                mail.To.Add(to);

                // A credential is always attached, built from the user name and password, which
                // are empty strings when authentication is off.
                var basicAuthenticationInfo = new System.Net.NetworkCredential(smtpUserName, smtpPassword);

                System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(smtpServer)
                {
                    UseDefaultCredentials = smtpUseDefaultCredentials,
                    EnableSsl = smtpEnableSSL,
                    Credentials = basicAuthenticationInfo,
                    Port = smtpPort
                };

                // Send is synchronous: it returns once the server accepts the message or throws.
                client.Send(mail);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("SendMail. Error sending mail. Exception={0}", ex.ToString()));
                throw ex;
            }
        }
    }
}
