/*
 * Implements an alarm plugin that emails an HTML status report for monitor views. The host reads
 * the identity, default JSON and form schemas from the properties. It can pass stored JSON through
 * UpdateSettings and UpdateSpecificOptions to convert older shapes, then calls ExecuteAlarm or
 * ExecuteTestAlarm with the settings and per-view options strings. Both execute paths deserialize
 * those strings, choose the recipients and filter the alarm's views by status in SendOnCheck. They
 * then render one body with the stylesheet's XSLT and pass it to SendEmail once per recipient.
 * Apart from AlarmPluginId, no state is kept between calls.
 */
using CYNOVIK.Libraries.Plugins.Core;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Plugin.Alarm.Email.Helpers;
using CYNOVIK.Plugin.Alarm.Email.Models;
using CYNOVIK.Plugin.Alarm.EmailOptions.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;

namespace CYNOVIK.Plugin.Alarm.Email
{
    public sealed class EmailAlarm : AlarmPluginSpecificOptions
    {
        public EmailAlarm()
            : base()
        {
        }

        #region Implemenation of abstract members

        public override Guid PluginGUID
        {
            get
            {
                return Guid.Parse("7DA62B73-5CC3-4520-BF4B-77990B7DD1F6");
            }
        }

        public override String Name
        {
            get
            {
                return "Email options";
            }
        }
        public override String Description
        {
            get
            {
                return "Sends an email to specified email addresses whenever the view's status changes.";
            }
        }
        public override String Version
        {
            get
            {
                // Reads the file version of the loaded assembly, so the value follows the build's
                // version resource instead of a literal.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }

        public override Boolean UsingStylesheet
        {
            get
            {
                return true;
            }
        }
        public override LightStylesheet Stylesheet
        {
            get
            {
                // Shared default stylesheet; both execute methods fall back to this same object
                // when they are given a null stylesheet.
                return StylesheetHelper.defaultStylesheet;
            }
        }
        #endregion

        #region Optionals implenentations of abstract members

        public override String Settings
        {
            get
            {
                var model = new SettingsModel();
                // Serializes a newly constructed model, so the constructor defaults in
                // SettingsModel are what a new configuration starts with. Formatting.None gives
                // single-line JSON.
                return JObject.FromObject(model).ToString(Formatting.None);
            }
        }
        public override String SettingsSchema
        {
            get
            {
                return SchemaJsonHelper.GetSettingsSchema();
            }
        }

        /// <summary>
        /// The only member that holds state on an instance.
        /// </summary>
        public override int AlarmPluginId { get; set; }

        public override String SpecificOptions
        {
            get
            {
                var model = new OptionsModel();
                // Yields the OptionsModel constructor defaults: an empty MailTo list and every
                // flag, including UseDefaultSendOn, set to true.
                return JObject.FromObject(model).ToString(Formatting.None);
            }
        }
        public override String SpecificOptionsSchema
        {
            get
            {
                return SchemaOptionsJsonHelper.GetSettingsSchema();
            }
        }
        public override Boolean UsingSpecificOptions
        {
            get
            {
                return true;
            }
        }
        #endregion

        public SettingsModel LoadEmailSettings(String jsonSettings)
        {
            // Replace matters because the SettingsModel constructor already adds one default
            // recipient. With Replace, a MailTo array in the JSON takes the place of that list
            // instead of being appended to it. Properties missing from the JSON keep their
            // constructor defaults.
            return JsonConvert.DeserializeObject<SettingsModel>(jsonSettings, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
        private OptionsModel LoadEmailOptions(String specificOptions)
        {
            // Uses default object creation. The OptionsModel constructor starts MailTo empty, so
            // appending the JSON entries gives the same list. Missing properties keep the all-true
            // defaults.
            return JsonConvert.DeserializeObject<OptionsModel>(specificOptions);
        }
        override public void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, String settings, String specificOptions)
        {
            // Invalid JSON or a value that does not fit the model throws here, before anything is
            // rendered or sent.
            SettingsModel settingsModel = this.LoadEmailSettings(settings);
            OptionsModel optionsModel = this.LoadEmailOptions(specificOptions);
            if (stylesheet == null)
            {
                stylesheet = StylesheetHelper.defaultStylesheet;
            }

            // Example: Subject '{Customer} / {Environment} v{Version}' with Customer 'C1',
            // Environment 'Test' and Version '2.0' gives 'C1 / Test v2.0'. Only Title is read from
            // this model afterward.
            EmailModel emailModel = new EmailModel
            {
                Title = settingsModel.Subject.Replace("{Customer}", alarm.Customer).Replace("{Environment}", alarm.Environment).Replace("{Version}", alarm.Version),
                WebClientURL = settingsModel.WebClientURL,
                IMVersion = alarm.Version,
            };
            // Written onto the alarm before ToXml is called below.
            alarm.WebClientUrl = settingsModel.WebClientURL;
            List<MailTo> mailToList;
            // Per-view recipients are used only when that list has at least one entry. A null or
            // empty options list falls back to the settings-level recipients.
            if (optionsModel.MailTo != null && optionsModel.MailTo.Count > 0)
            {
                mailToList = optionsModel.MailTo;
            }
            else {
                mailToList = settingsModel.MailTo;
            }

            string emailTitle = emailModel.Title;

            // Replaces the alarm's view list with only the views that pass the status filter, and
            // the caller's alarm keeps the filtered list. When no view passes, nothing is rendered
            // or sent.
            alarm.MonitorViews = this.SendOnCheck(alarm.MonitorViews, settingsModel, optionsModel);
            if (alarm.MonitorViews.Count > 0)
            {
                #region Handle IM Trial alarms
                if (alarm.ProductStatus.IsTrial)
                {
                    // Appends a trial-expiry suffix after the subject, using the expiration date's
                    // default string form.
                    emailTitle = String.Format("{0} - Integration Manager Trial expires {1}", emailTitle, alarm.ProductStatus.ExpirationDate);
                }
                #endregion
                // The body is rendered once and reused for every recipient.
                String emailMessage = alarm.TransformMessage(stylesheet.XSLT, alarm.ToXml());



                foreach (MailTo to in mailToList)
                {
                    // Null entries and empty addresses are skipped. This covers blank rows, such
                    // as the empty entry produced when the update methods split a MailTo string
                    // that ends in ';'.
                    if (to != null && !String.IsNullOrEmpty(to.Address))
                    {
                        string to_email = to.Address;

                        try
                        {
                            // UseAuthentication is passed as SendEmail's use-default-credentials
                            // flag. Each recipient gets a separate message and a separate SMTP
                            // send.
                            SendEmail(settingsModel.Port, settingsModel.EnableSSL, settingsModel.UseAuthentication, settingsModel.From, settingsModel.Server, settingsModel.UserName, settingsModel.Password, to_email, emailTitle, emailMessage);
                        }
                        catch (Exception ex)
                        {
                            // The failure is traced and rethrown, so once one send fails,
                            // recipients later in the list get no mail.
                            Trace.WriteLine(ex.ToString());
                            throw;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Follows the same steps as ExecuteAlarm with three differences. It rejects a null
        /// settings string up front. It puts '[TEST] - ' before the title after any trial suffix
        /// has been added. Its try block also covers rendering, so XSLT failures are traced and
        /// rethrown as well as send failures.
        /// </summary>
        override public void ExecuteTestAlarm(AlarmObject alarm,
            LightStylesheet stylesheet, String settings, String specificOptions)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("Email Plugin: parameter 'settings' was null but must be set!");
            }

            SettingsModel settingsModel = this.LoadEmailSettings(settings);
            OptionsModel optionsModel = this.LoadEmailOptions(specificOptions);

            List<MailTo> mailToList;
            if (optionsModel.MailTo != null && optionsModel.MailTo.Count > 0)
            {
                mailToList = optionsModel.MailTo;
            }
            else {
                mailToList = settingsModel.MailTo;
            }
            if (stylesheet == null)
            {
                stylesheet = StylesheetHelper.defaultStylesheet;
            }
            EmailModel emailModel = new EmailModel
            {
                Title = settingsModel.Subject.Replace("{Customer}", alarm.Customer).Replace("{Environment}", alarm.Environment).Replace("{Version}", alarm.Version),
                WebClientURL = settingsModel.WebClientURL,
                IMVersion = alarm.Version,
            };
            string emailTitle = emailModel.Title;
            alarm.MonitorViews = this.SendOnCheck(alarm.MonitorViews, settingsModel, optionsModel);
            if (alarm.MonitorViews.Count > 0)
            {
                #region Handle IM Trial alarms
                if (alarm.ProductStatus.IsTrial)
                {
                    emailTitle = String.Format("{0} - Integration Manager Trial expires {1}", emailTitle, alarm.ProductStatus.ExpirationDate);
                }
                #endregion

                // Example: the title 'Report' becomes '[TEST] - Report', with any trial suffix
                // kept at the end.
                emailTitle = String.Format("[TEST] - {0}", emailTitle);
                try
                {

                    String message = alarm.TransformMessage(stylesheet.XSLT, alarm.ToXml());

                    foreach (MailTo to in mailToList)
                    {
                        if (to != null && !String.IsNullOrEmpty(to.Address))
                        {
                            string to_email = to.Address;
                            SendEmail(settingsModel.Port, settingsModel.EnableSSL, settingsModel.UseAuthentication, settingsModel.From, settingsModel.Server, settingsModel.UserName, settingsModel.Password, to_email, emailTitle, message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds a new list of the views whose status code is enabled, keeping the input order.
        /// Codes 0 to 4 pair with the OK, Warning, Error, Unavailable and SourceError flags, and
        /// any other code never matches. When the options' UseDefaultSendOn is true, the settings
        /// flags decide and the options' own flags are ignored. Example: settings with only
        /// SendOnError set and default options keep just the views with code 2.
        /// </summary>
        private List<LightMonitorView> SendOnCheck(List<LightMonitorView> monitorViews, SettingsModel settingsModel, OptionsModel optionsModel)
        {
            List<LightMonitorView> monitorViewsToAlarm = new List<LightMonitorView>();

            foreach (LightMonitorView view in monitorViews)
            {
                if (optionsModel.UseDefaultSendOn)
                {
                    if ((settingsModel.SendOnOK && view.StatusCode.StatusCode == 0) ||
                        (settingsModel.SendOnWarning && view.StatusCode.StatusCode == 1) ||
                        (settingsModel.SendOnError && view.StatusCode.StatusCode == 2) ||
                        (settingsModel.SendOnUnavailable && view.StatusCode.StatusCode == 3) ||
                        (settingsModel.SendOnSourceError && view.StatusCode.StatusCode == 4))
                    {
                        monitorViewsToAlarm.Add(view);
                    }
                    // Skips the options-level check, so each view is tested against one flag set
                    // only and added at most once.
                    continue;
                }

                // Otherwise it does not use the default send on...
                if ((optionsModel.SendOnOK && view.StatusCode.StatusCode == 0) ||
                       (optionsModel.SendOnWarning && view.StatusCode.StatusCode == 1) ||
                       (optionsModel.SendOnError && view.StatusCode.StatusCode == 2) ||
                       (optionsModel.SendOnUnavailable && view.StatusCode.StatusCode == 3) ||
                       (optionsModel.SendOnSourceError && view.StatusCode.StatusCode == 4))
                {
                    monitorViewsToAlarm.Add(view);
                }
            }
            return monitorViewsToAlarm;
        }


        /// <summary>
        /// Builds a UTF-8 HTML message for one recipient and sends it synchronously over SMTP using
        /// the given server, port and SSL flag.
        /// </summary>
        private static void SendEmail(Int32 smtpPort, Boolean smtpEnableSSL, Boolean smtpUseDefaultCredentials, String emailFrom, String smtpServer, String smtpUserName, String smtpPassword, String to, String subject, String message)
        {
            try
            {
                MailMessage mail = new MailMessage();
                // Create mail format
                mail.Subject = subject;
                mail.Body = message;
                mail.IsBodyHtml = true;
                // MailAddress throws a FormatException for a malformed sender, and that exception
                // reaches the catch below.
                mail.From = new MailAddress(emailFrom);
                mail.BodyEncoding = Encoding.UTF8;
                mail.SubjectEncoding = Encoding.UTF8;
                // Add(string) parses its argument as an address list, so one entry can name
                // several recipients separated by commas.
                mail.To.Add(to);

                //Credentials for accessing mail server.
                NetworkCredential loginInfo = new NetworkCredential(smtpUserName, smtpPassword);

                // Create mail client
                SmtpClient smptp = new SmtpClient(smtpServer);
                smptp.UseDefaultCredentials = smtpUseDefaultCredentials;
                smptp.EnableSsl = smtpEnableSSL;
                // Assigned after UseDefaultCredentials, so the user name and password built above
                // are the credentials the client holds when Send runs.
                smptp.Credentials = loginInfo;
                smptp.Port = smtpPort;
                smptp.Send(mail);
            }
            catch (Exception ex)
            {
                // Logs the error and rethrows, so the calling execute method's own catch sees the
                // exception too.
                Trace.WriteLine("SendMail. Error sending mail. Exception={0}", ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Brings stored settings JSON up to the current SettingsModel shape. Blank input gets the
        /// default settings JSON. A MailTo stored as a ';'-separated string becomes a list of
        /// MailTo objects. A missing SendOnOK turns on all five send-on flags. The model is
        /// re-serialized only when one of these changes happened; otherwise, or on any exception,
        /// the input string is returned unchanged.
        /// </summary>
        public override string UpdateSettings(string settings)
        {
            /*
                 * This update method will check if there are any settings that is not part of this version of the plugin.
                 * In this case settings to the email plugin where added for integration managager version 2.1.2.7
                 * 
                 * MailTo;SendOnOK;SendOnWarning;SendOnError;SendOnUnavailable;SendOnSourceError;
                 */
            if (string.IsNullOrWhiteSpace(settings)) {
                return this.Settings;
            }

            try
            {
                bool alarmUpdatedSettings = false;
                SettingsModel alarmSettings;

                try
                {
                    alarmSettings = this.LoadEmailSettings(settings);
                }
                catch {
                    // Older settings with MailTo as a single string are read without it; it is
                    // migrated below.
                    JObject legacySettings = JObject.Parse(settings);
                    legacySettings.Remove("MailTo");
                    // ToObject keeps the constructor default recipient in place of the removed
                    // MailTo, and keeps the default for any other absent field, until the string
                    // migration below runs.
                    alarmSettings = legacySettings.ToObject<SettingsModel>();
                }

                // Parsed from the original string, so the MailTo value removed in the fallback is
                // still visible here.
                JToken token = JToken.Parse(settings);


                try
                {
                    // The string cast throws when MailTo is an array, so current-format settings
                    // fall into the empty catch and are left as they are. Example: 'one;two'
                    // becomes two MailTo entries, and 'one;' also yields an entry with an empty
                    // address.
                    string mailTo = (string)token.SelectToken("MailTo");
                    if (mailTo != null)
                    {
                        List<MailTo> mails = new List<MailTo>();
                        foreach (string mail in mailTo.Split(';'))
                        {
                            mails.Add(new MailTo { Address = mail });
                        }

                        alarmSettings.MailTo = mails;
                        alarmUpdatedSettings = true;
                    }
                }
                catch { }

                try
                {
                    // Only the absence of SendOnOK is tested, and absence sets all five flags at
                    // once. A missing token gives a bool? without a value; a value that cannot
                    // convert throws and is ignored.
                    bool? SendOnOK = (bool?)token.SelectToken("SendOnOK");
                    if (!SendOnOK.HasValue)
                    {
                        alarmSettings.SendOnError = true;
                        alarmSettings.SendOnOK = true;
                        alarmSettings.SendOnSourceError = true;
                        alarmSettings.SendOnUnavailable = true;
                        alarmSettings.SendOnWarning = true;
                        alarmUpdatedSettings = true;
                    }
                }
                catch { }

                // If and update to the alarmsettings has been set
                if (alarmUpdatedSettings) {
                    // The whole model is serialized, so fields absent from the stored JSON come
                    // back filled with their constructor defaults.
                    return JObject.FromObject(alarmSettings).ToString(Formatting.None);
                }
            }
            catch { }

            // Return the origenal settings
            return settings;
        }

        /// <summary>
        /// Applies the same migration to per-view options. Blank input gets the default options
        /// JSON, a ';'-separated MailTo string becomes a list, and a missing UseDefaultSendOn sets
        /// it and all five flags to true. Unlike UpdateSettings, options that fail to deserialize
        /// are replaced by an all-true model with an empty recipient list before migration.
        /// </summary>
        public override string UpdateSpecificOptions(string specificOptions)
        {
            /*
                     * This update method will check if there are any specificOptions that is not part of this version of the plugin.
                     * In this case specificOptions to the email plugin where added for integration managager version 2.1.2.7
                     * 
                     * MailTo;SendOnOK;SendOnWarning;SendOnError;SendOnUnavailable;SendOnSourceError;
                     */
            if (string.IsNullOrWhiteSpace(specificOptions)) {
                return this.SpecificOptions;
            }

            try
            {
                bool alarmUpdatedSettings = false;
                OptionsModel alarmSettings;
                
                try
                {
                    alarmSettings = this.LoadEmailOptions(specificOptions);
                }
                catch {
                    // These fallback values match the OptionsModel constructor. MailTo stays empty
                    // unless the string migration below fills it.
                    alarmSettings = new OptionsModel();
                    alarmSettings.UseDefaultSendOn = true;
                    alarmSettings.SendOnError = true;
                    alarmSettings.SendOnOK = true;
                    alarmSettings.SendOnSourceError = true;
                    alarmSettings.SendOnUnavailable = true;
                    alarmSettings.SendOnWarning = true;
                }
                // Throws on invalid JSON, and the outer catch then returns the input unchanged.
                JToken token = JToken.Parse(specificOptions);

                // Check if mail to should be added
                try
                {
                    string mailTo = (string)token.SelectToken("MailTo");
                    if (mailTo != null)
                    {
                        List<MailTo> mails = new List<MailTo>();
                        foreach (string mail in mailTo.Split(';'))
                        {
                            mails.Add(new MailTo { Address = mail });
                        }

                        alarmSettings.MailTo = mails;
                        alarmUpdatedSettings = true;
                    }
                }
                catch { }

                // Check if default send on is set
                try
                {
                    // A missing UseDefaultSendOn marks options saved before that field existed;
                    // they are switched to follow the settings-level flags.
                    bool? useDefaultSendOn = (bool?)token.SelectToken("UseDefaultSendOn");
                    if (!useDefaultSendOn.HasValue)
                    {
                        alarmSettings.UseDefaultSendOn = true;
                        alarmSettings.SendOnError = true;
                        alarmSettings.SendOnOK = true;
                        alarmSettings.SendOnSourceError = true;
                        alarmSettings.SendOnUnavailable = true;
                        alarmSettings.SendOnWarning = true;
                        alarmUpdatedSettings = true;
                    }
                }
                catch { }

                // If and update to the specificOptions has been set
                if (alarmUpdatedSettings)
                {
                    return JObject.FromObject(alarmSettings).ToString(Formatting.None);
                }
            }
            catch { }

            // Return the origenal settings
            return specificOptions;
        }
    }
}
