/*
 * Validates small XML documents against an inline queue schema through IsValidXmlEx, which takes
 * both as streams and leaves any problems in Errors. Valid input leaves Errors null. Each schema
 * violation adds an ERROR entry whose message starts with its line. Malformed XML gives a single
 * error.
 */
using System.IO;
using System.Text;
using CYNOVIK.Libraries.MonitorAgents.Validation;
using Xunit;

namespace CYNOVIK.Libraries.MonitorAgents.Tests
{
    public class XmlXsdValidatorTests
    {
        /// <summary>
        /// Each Queue needs a Name, and WarningLimit, if present, must be an int.
        /// </summary>
        private const string Xsd = @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
  <xs:element name=""Queues"">
    <xs:complexType><xs:sequence>
      <xs:element name=""Queue"" maxOccurs=""unbounded"">
        <xs:complexType><xs:attribute name=""Name"" type=""xs:string"" use=""required""/>
          <xs:attribute name=""WarningLimit"" type=""xs:int""/></xs:complexType>
      </xs:element>
    </xs:sequence></xs:complexType>
  </xs:element>
</xs:schema>";

        private static Stream ToStream(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void Settings_that_follow_the_schema_are_valid()
        {
            var validator = new XmlXsdValidator();

            Assert.True(validator.IsValidXmlEx(ToStream(@"<Queues><Queue Name=""orders"" WarningLimit=""10""/></Queues>"), ToStream(Xsd)));
            // Errors stays null, not empty, when nothing is wrong.
            Assert.Null(validator.Errors);
        }

        [Fact]
        public void Each_schema_violation_is_reported_with_its_line_and_the_document_is_invalid()
        {
            var validator = new XmlXsdValidator();

            var valid = validator.IsValidXmlEx(ToStream("<Queues>\n<Queue WarningLimit=\"many\"/>\n</Queues>"), ToStream(Xsd));

            Assert.False(valid);
            Assert.Equal(2, validator.Errors.Count);
            Assert.All(validator.Errors, e => Assert.Equal("ERROR", e.Title));
            Assert.All(validator.Errors, e => Assert.StartsWith("Line 2,", e.Message));
        }

        [Fact]
        public void A_document_that_is_not_xml_gives_one_error_from_the_reader()
        {
            var validator = new XmlXsdValidator();

            // The elements are never closed, so the reader fails before validation can report
            // violations.
            Assert.False(validator.IsValidXmlEx(ToStream("<Queues><Queue Name=\"a\">"), ToStream(Xsd)));
            Assert.Single(validator.Errors);
            Assert.Equal("ERROR", validator.Errors[0].Title);
            Assert.DoesNotContain("Message: '", validator.Errors[0].Message);
        }
    }
}
