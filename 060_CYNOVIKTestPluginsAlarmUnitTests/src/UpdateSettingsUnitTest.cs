using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Plugin.Alarm.Email;

namespace CYNOVIK.Test.Plugins.Alarm.UnitTests
{
    [TestClass]
    public class UpdateSettingsUnitTest
    {
        [TestMethod]
        public void Update_Add_StatusCode()
        {
            var a = new EmailAlarm();

            string s = ((AlarmPluginSpecificOptions)a).UpdateSettings("{\"MailTo\":[{\"Address\":\"A@T.COM\"}],\"WebClientURL\":\"http://localhost/IM/WebClient\",\"Subject\":\"Status Report from Integration Manager - [{Customer} | {Environment}]\",\"From\":\"info@alertvendor.example\",\"Server\":\"localhost\",\"Port\":25}");
            // The comparison is an exact string match, so key order matters: WebClientURL now
            // comes first and MailTo follows From. The saved recipients replace the plug-in's
            // default one (support@mailhost.example), and the flags
            // missing from the input are filled with false, empty strings or true.
            Assert.AreEqual("{\"WebClientURL\":\"http://localhost/IM/WebClient\",\"Subject\":\"Status Report from Integration Manager - [{Customer} | {Environment}]\",\"From\":\"info@alertvendor.example\",\"MailTo\":[{\"Address\":\"A@T.COM\"}],\"Server\":\"localhost\",\"Port\":25,\"EnableSSL\":false,\"UseAuthentication\":false,\"UserName\":\"\",\"Password\":\"\",\"SendOnOK\":true,\"SendOnWarning\":true,\"SendOnError\":true,\"SendOnUnavailable\":true,\"SendOnSourceError\":true}", s);

        }

        [TestMethod]
        public void Update_MailTo_String()
        {
            var a = new EmailAlarm();

            // Settings that keep MailTo as one string are migrated to the list form; the other
            // values are kept.
            string s = ((AlarmPluginSpecificOptions)a).UpdateSettings("{\"MailTo\":\"A@T.COM;B@C.SE\",\"Server\":\"mail.example\",\"SendOnOK\":false}");
            StringAssert.Contains(s, "\"MailTo\":[{\"Address\":\"A@T.COM\"},{\"Address\":\"B@C.SE\"}],\"Server\":\"mail.example\"");
            StringAssert.Contains(s, "\"SendOnOK\":false");
        }
    }
}
