/*
 * Validates an XML stream against an XSD stream and collects each warning, validation error and
 * caught exception as an Error in the Errors list. IsValidXmlEx reads the whole document through a
 * validating reader, and rs_ValidationEventHandler records every problem and bumps a counter. The
 * result is true only when that counter is zero. The list and counter add up across calls on the
 * same instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.MonitorAgents.Validation
{
    public class XmlXsdValidator
    {
        /// <summary>
        /// Stays null until the first problem is recorded, so after a valid document callers may
        /// get null rather than an empty list.
        /// </summary>
        public List<Model.Api.v2.Error> Errors
        {
            get { return errors; }
        }


        public bool IsValidXmlEx(Stream strXmlLocation, Stream strXsdLocation)
        {
            bool bRes = false;
            try
            {
                XmlReaderSettings oXmlReaderSetting = new XmlReaderSettings();
                oXmlReaderSetting.ValidationType = ValidationType.Schema;
                // Schema location hints inside the document can load more schemas, and warnings
                // are sent to the handler as well as errors.
                oXmlReaderSetting.ValidationFlags = oXmlReaderSetting.ValidationFlags | System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
                oXmlReaderSetting.ValidationFlags = oXmlReaderSetting.ValidationFlags | System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                oXmlReaderSetting.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(rs_ValidationEventHandler);
                oXmlReaderSetting.Schemas.Add(null, XmlReader.Create(strXsdLocation));

                using (XmlReader oXmlReader = XmlReader.Create(strXmlLocation, oXmlReaderSetting))
                {
                    // Reading to the end drives the validation, and the attached handler receives
                    // each problem instead of it being thrown.
                    while (oXmlReader.Read()) {  }
                }
                // Warnings also raise the count, so a document with only warnings returns false.
                if (nErrors <= 0)
                    bRes = true;
            }
            catch (Exception ex)
            {
                // Exceptions such as malformed XML are recorded here but do not raise nErrors.
                if (errors == null)
                    errors = new List<Model.Api.v2.Error>();
                Model.Api.v2.Error oErr = new Model.Api.v2.Error();
                oErr.Title = "ERROR";
                oErr.Message = ex.Message;
                errors.Add(oErr);
                bRes = false;
            }
            return bRes;
        }


        private void rs_ValidationEventHandler(Object sender, ValidationEventArgs e)
        {
            if (errors == null)
                errors = new List<Model.Api.v2.Error>();

            Model.Api.v2.Error oErr = new CYNOVIK.Libraries.Model.Api.v2.Error();

            if (e.Severity == XmlSeverityType.Warning)
                oErr.Title = "WARNING";
            else
                oErr.Title = "ERROR";

            nErrors++;
            oErr.Message = string.Format(@"Line {0}, position {1}, Message: '{2}'",
                                            e.Exception.LineNumber,
                                            e.Exception.LinePosition,
                                            e.Exception.Message);
            errors.Add(oErr);
        }

        private int nErrors = 0;
        private List<Model.Api.v2.Error> errors;

    }
}
