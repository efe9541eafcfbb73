/*
 * Sends test alarms through EmailAlarm.ExecuteTestAlarm to a local SMTP server and reads what was
 * delivered from one inbox file. The inbox is shared and keeps earlier mail, so each test marks
 * its mail with a GUID, in the recipient address or in the customer name, and looks only at mail
 * carrying that mark. Delivery is not immediate, so both tests poll the file up to 50 times 200 ms
 * apart, about 10 s.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Plugin.Alarm.Email;
using Xunit;

namespace CYNOVIK.Plugin.Alarm.Email.Tests
{
    /// <summary>
    /// Needs the SMTP server of smtpd.conf (OpenSMTPD on 127.0.0.1:9725, delivering to
    /// /tmp/cynovik-mail/inbox).
    /// </summary>
    public class EmailAlarmTests
    {
        private const string Inbox = "/tmp/cynovik-mail/inbox";

        [Fact]
        public void TestAlarmIsMailedToTheViewRecipientsForAnErrorView()
        {
            // A unique address, so this run's mail can be told from any earlier mail in the inbox.
            string to = "ops-" + Guid.NewGuid().ToString("N") + "@example.org";
            var alarm = new AlarmObject
            {
                Customer = "Acme",
                Environment = "Test",
                Version = "5.0",
                ProductStatus = new ProductStatus(),
                MonitorViews = new List<LightMonitorView>
                {
                    new LightMonitorView { MonitorViewId = 1, Name = "Orders", StatusCode = new LightMonitorStatusCode { StatusCode = 2, Name = "Error" } },
                    new LightMonitorView { MonitorViewId = 2, Name = "Invoices", StatusCode = new LightMonitorStatusCode { StatusCode = 0, Name = "OK" } }
                }
            };
            // SendOnOK is false and the options use the default send-on rules, so only the Error
            // view, Orders, is expected in the mail and the OK view, Invoices, is not.
            string settings = "{\"Server\":\"127.0.0.1\",\"Port\":9725,\"From\":\"im@example.org\",\"SendOnOK\":false}";
            string options = "{\"MailTo\":[{\"Address\":\"" + to + "\"}],\"UseDefaultSendOn\":true}";

            new EmailAlarm().ExecuteTestAlarm(alarm, null, settings, options);

            string mail = null;
            for (int i = 0; i < 50 && (mail == null || !mail.Contains(to)); i++)
            {
                Thread.Sleep(200);
                mail = File.Exists(Inbox) ? File.ReadAllText(Inbox) : null;
            }
            Assert.NotNull(mail);
            // LastIndexOf picks the latest delivery to this address.
            string message = mail.Substring(mail.LastIndexOf("Delivered-To: " + to, StringComparison.Ordinal));
            Assert.Contains("Subject: [TEST] - Status Report from Integration Manager - [Acme | Test]", message);
            // The body starts after the first blank line that ends the headers and ends at the
            // next Return-Path or at the end of the file; it is expected to be one base64 block of
            // UTF-8 HTML.
            int bodyStart = message.IndexOf("\n\n", StringComparison.Ordinal) + 2;
            int bodyEnd = message.IndexOf("\nReturn-Path:", bodyStart, StringComparison.Ordinal);
            string html = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(message.Substring(bodyStart, (bodyEnd < 0 ? message.Length : bodyEnd) - bodyStart)));
            Assert.Contains("Orders", html);
            Assert.DoesNotContain("Invoices", html);
        }

        [Fact]
        public void TestAlarmIsMailedOnlyToTheConfiguredRecipients()
        {
            string customer = "Acme-" + Guid.NewGuid().ToString("N");
            var alarm = new AlarmObject
            {
                Customer = customer,
                ProductStatus = new ProductStatus(),
                MonitorViews = new List<LightMonitorView> { new LightMonitorView { MonitorViewId = 1, Name = "Orders", StatusCode = new LightMonitorStatusCode { StatusCode = 2, Name = "Error" } } }
            };
            // Recipients come from the plugin settings here, with empty options.
            string settings = "{\"Server\":\"127.0.0.1\",\"Port\":9725,\"From\":\"im@example.org\",\"MailTo\":[{\"Address\":\"ops@example.org\"}]}";

            new EmailAlarm().ExecuteTestAlarm(alarm, null, settings, "{}");

            string[] recipients = new string[0];
            for (int i = 0; i < 50 && !recipients.Contains("ops@example.org"); i++)
            {
                Thread.Sleep(200);
                if (File.Exists(Inbox))
                    recipients = File.ReadAllText(Inbox).Split(new[] { "Return-Path:" }, StringSplitOptions.None)
                        .Where(m => m.Contains(customer)).Select(m => m.Substring(m.IndexOf("Delivered-To: ", StringComparison.Ordinal) + 14).Split('\n')[0]).ToArray();
            }
            // Exactly one delivery is expected; a second recipient or a duplicate mail would fail.
            Assert.Equal(new[] { "ops@example.org" }, recipients);
        }
    }
}
