/*
 * Checks how an alarm built from monitor views is written to XML and rendered through an XSLT
 * stylesheet, and how users are de-duplicated. The first test builds one view with a status, a
 * user, two custom values and one changed resource. It writes the alarm with ToXml and feeds that
 * XML back into TransformMessage, so the stylesheet's paths must match the element names ToXml
 * writes. A broken stylesheet and a broken body are each expected to raise their own exception
 * type. The last test runs Distinct with LightUserComparer over users that include repeats and
 * nulls.
 */
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using Xunit;

namespace CYNOVIK.Libraries.Plugins.Core.Tests
{
    public class AlarmObjectTests
    {
        /// <summary>
        /// Writes one Source/Category/Application:StatusCode entry per changed resource, then every
        /// CustomValue anywhere in the tree, adding "text " only where its ValueType compares equal
        /// to 'Text'.
        /// </summary>
        private const string Stylesheet = @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">
  <xsl:template match=""/AlarmObject""><p>
    <xsl:for-each select=""MonitorViews/MonitorView/ChangedResources/Resource"">
      <xsl:value-of select=""Source/Name""/>/<xsl:value-of select=""Category/Name""/>/<xsl:value-of select=""Application/Name""/>:<xsl:value-of select=""StatusCode/StatusCode""/>;</xsl:for-each>
    <xsl:for-each select=""//CustomValue""><xsl:if test=""ValueType = 'Text'"">text </xsl:if><xsl:value-of select=""Value""/>;</xsl:for-each></p>
  </xsl:template>
</xsl:stylesheet>";

        [Fact]
        public void AlarmIsRenderedThroughAStylesheetWithoutItsRecipients()
        {
            var view = new LightMonitorView
            {
                StatusCode = new LightMonitorStatusCode { StatusCode = 2, Name = "Error" },
                Users = new List<LightUser> { new LightUser { UserId = 7, MailAddress = "ops@example.org" } },
                Integrations = new List<LightIntegration> { new LightIntegration { CustomFields = new List<LightCustomField> { new LightCustomField { CustomValues = new List<LightCustomValue>
                {
                    new LightCustomValue { Value = "a", ValueType = new LightCustomFieldType { CustomFieldTypeId = 1, Name = "Text" } },
                    new LightCustomValue { Value = "b.pdf", ValueType = new LightCustomFieldType { CustomFieldTypeId = 2, Name = "File" } }
                } } } } }
            };
            view.ChangedResources.Add(new LightResource
            {
                Source = new LightSource { Name = "Queue" },
                Category = new LightCategory { Name = "MSMQ" },
                Application = new LightApplication { Name = "Orders" },
                StatusCode = view.StatusCode
            });
            var alarm = new AlarmObject { ProductStatus = new ProductStatus { IsTrial = true } };
            alarm.MonitorViews.Add(view);

            var xml = alarm.ToXml();

            // The mail address and the trial flag are set on the object above, yet neither may
            // appear in the XML.
            Assert.DoesNotContain("ops@example.org", xml);
            Assert.DoesNotContain("IsTrial", xml);
            // The one resource gives "Queue/MSMQ/Orders:2;", and the two custom values give "text
            // a;" and "b.pdf;", all inside the template's p element.
            Assert.Equal("<p>Queue/MSMQ/Orders:2;text a;b.pdf;</p>", alarm.TransformMessage(Stylesheet, xml));
            // Renaming xsl:if makes the stylesheet invalid, which must raise the stylesheet
            // exception rather than the body one.
            Assert.Throws<TransformMessageStylesheetException>(() => alarm.TransformMessage(Stylesheet.Replace("xsl:if", "xsl:iff"), xml));
            // An unclosed root element is malformed XML, so the body exception is expected.
            Assert.Throws<TransformMessageBodyException>(() => alarm.TransformMessage(Stylesheet, "<AlarmObject>"));
        }

        [Fact]
        public void APlainTextStylesheetGivesItsTextUnescaped()
        {
            // With method text, the entities escaped in the template come out as the literal
            // characters they stand for.
            const string text = @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform""><xsl:output method=""text""/>
  <xsl:template match=""/"">Alarm <xsl:value-of select=""count(//MonitorView)""/> &lt;ok&gt; &amp; done</xsl:template></xsl:stylesheet>";
            var alarm = new AlarmObject();

            // A new alarm has no MonitorView elements, so count gives 0.
            Assert.Equal("Alarm 0 <ok> & done", alarm.TransformMessage(text, alarm.ToXml()));
        }

        [Fact]
        public void UsersRepeatedAcrossViewsAreMailedOnce()
        {
            var users = new[] { new LightUser { UserId = 1 }, new LightUser { UserId = 2 }, new LightUser { UserId = 1 }, null, null };

            // Users compare by UserId, so the second user 1 is dropped and the two nulls collapse
            // into one, in first-seen order.
            Assert.Equal(new int?[] { 1, 2, null }, users.Distinct(new LightUserComparer()).Select(u => u?.UserId));
        }
    }
}
