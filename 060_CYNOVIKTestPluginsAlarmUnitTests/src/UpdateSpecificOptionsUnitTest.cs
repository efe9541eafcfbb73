/*
 * Checks that the email alarm, used through AlarmPluginSpecificOptions, upgrades stored per-alarm
 * options JSON and exposes a schema for it. Three tests pass JSON to UpdateSpecificOptions and
 * compare the whole result; the fourth reads SpecificOptionsSchema.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Plugin.Alarm.Email;

namespace CYNOVIK.Test.Plugins.Alarm.UnitTests
{
    [TestClass]
    public class UpdateSpecificOptionsUnitTest
    {

        [TestMethod]
        public void Update_1_Address()
        {
            var a = new EmailAlarm();

            string s = ((AlarmPluginSpecificOptions)a).UpdateSpecificOptions("{\"MailTo\":\"A@T.COM\"}");
            // The match is exact, so key order matters: the send-on flags missing from the input
            // are appended as true after MailTo, starting with UseDefaultSendOn.
            Assert.AreEqual("{\"MailTo\":[{\"Address\":\"A@T.COM\"}],\"UseDefaultSendOn\":true,\"SendOnOK\":true,\"SendOnWarning\":true,\"SendOnError\":true,\"SendOnUnavailable\":true,\"SendOnSourceError\":true}", s);
        }

        [TestMethod]
        public void Update_2_Address()
        {
            var a = new EmailAlarm();

            // The string is split at the semicolon, giving two Address entries in their original
            // order.
            string s = ((AlarmPluginSpecificOptions)a).UpdateSpecificOptions("{\"MailTo\":\"A@T.COM;B@C.SE\"}");
            Assert.AreEqual("{\"MailTo\":[{\"Address\":\"A@T.COM\"},{\"Address\":\"B@C.SE\"}],\"UseDefaultSendOn\":true,\"SendOnOK\":true,\"SendOnWarning\":true,\"SendOnError\":true,\"SendOnUnavailable\":true,\"SendOnSourceError\":true}", s);
        }

        [TestMethod]
        public void NoUpdate_2_Address()
        {
            var a = new EmailAlarm();

            // MailTo that is already a list passes through unchanged; only the missing flags are
            // added.
            string s = ((AlarmPluginSpecificOptions)a).UpdateSpecificOptions("{\"MailTo\":[{\"Address\":\"A@T.COM\"},{\"Address\":\"B@C.SE\"}]}");
            Assert.AreEqual("{\"MailTo\":[{\"Address\":\"A@T.COM\"},{\"Address\":\"B@C.SE\"}],\"UseDefaultSendOn\":true,\"SendOnOK\":true,\"SendOnWarning\":true,\"SendOnError\":true,\"SendOnUnavailable\":true,\"SendOnSourceError\":true}", s);
        }

    
        [TestMethod]
        public void Get_SpecificOptionsSchema()
        {
            var a = new EmailAlarm();

            string s = ((AlarmPluginSpecificOptions)a).SpecificOptionsSchema;
            // The schema is the form of the per-view options: the recipient list and the send-on
            // flags.
            StringAssert.Contains(s, "\"property\":\"MailTo\"");
            // Only the presence of these property entries is checked, not their position or other
            // fields.
            StringAssert.Contains(s, "\"property\":\"UseDefaultSendOn\"");
        }
    }
}
