using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Interfaces;
using System.Diagnostics;
namespace CYNOVIK.Libraries.Plugins.Core.AlarmPlugin
{
    /// <summary>
    /// Base class for utilities on the alarm object. 
    /// Classes inheriting from this class are XML serializeable and can transform messages with XSLT.
    /// </summary>
    [Serializable]
    public class AlarmBaseClass : IAlarmBaseClass
    {
        #region // Public methods

        /// <summary>
        /// Transforms the alarm object into an XML string.
        /// </summary>
        /// <returns>XML string of the AlarmBaseClass.</returns>
        public string ToXml()
        {
            // Serializes the runtime type, so subclasses write their own root element and members.
            using (var ms = new MemoryStream())
            {
                var ser = new XmlSerializer(this.GetType());
                ser.Serialize(ms, this);
                // Rewinds the stream to read back what was just written, since reading from the
                // end would return an empty string.
                ms.Position = 0;
                // The StreamReader picks the encoding from the bytes the serializer wrote.
                return new StreamReader(ms).ReadToEnd();
            }
        }

        /// <summary>
        /// Transform alarm object and return a high level text string.
        /// </summary>
        /// <param name="xsltBody">String containing XSLT text.</param>
        /// <param name="body">String containing XML text.</param>
        /// <returns>String results from the transformed XML with XSLT.</returns>
        public string TransformMessage(string xsltBody,string body)
        {
            // Readers are created up front, but the body is read by documentReader only in the
            // Transform step.
            using(var stylesheetReader = XmlReader.Create(new StringReader(xsltBody)))
            using(var documentReader = XmlReader.Create(new StringReader(body)))
            using(var writer = new StringWriter())
            {
                // Omits the XML declaration because the output is usually text or a fragment
                // rather than a standalone document.
                using (var xmlWriter = System.Xml.XmlWriter.Create(writer, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    //https://msdn.microsoft.com/en-us/library/system.xml.xsl.xslcompiledtransform.load(v=vs.110).aspx
                    var settings = new XsltSettings();
                    // Disables embedded script and the document() function, so a stylesheet cannot
                    // run code or load other files.
                    settings.EnableScript = false;
                    settings.EnableDocumentFunction = false;

                    var xslt = new XslCompiledTransform();
                    try
                    {
                        // A null resolver stops xsl:import and xsl:include from loading external
                        // stylesheets.
                        xslt.Load(stylesheetReader, settings, null);
                    }
                    catch (XsltException ex)
                    {
                        TransformMessageStylesheetException exception = new TransformMessageStylesheetException("Error reading stylesheet", ex);

                        Trace.WriteLine(string.Format(@"Error reading stylesheet. Exception={0}", ex));
                        exception.LineNumber = ex.LineNumber;
                        exception.LinePosition = ex.LinePosition;
                        throw exception;
                    }

                    try
                    {
                        // The body is parsed here only to check it is well-formed and to get its
                        // line and position. This parsed copy is thrown away, and the transform
                        // reads the body again through documentReader.
                        var doc = new XmlDocument();
                        // A null resolver means no external DTDs or entities are fetched while
                        // checking.
                        doc.XmlResolver = null;
                        doc.LoadXml(body);
                    }
                    catch (XmlException ex)
                    {
                        TransformMessageBodyException exception = new TransformMessageBodyException("Error reading body", ex);
                        Trace.WriteLine(string.Format(@"Error reading body. Exception={0}", ex));
                        exception.LineNumber = ex.LineNumber;
                        exception.LinePosition = ex.LinePosition;
                        throw exception;
                    }
                    // Runs only once both the stylesheet and the body have passed their checks.
                    // Any other failure is wrapped in the base TransformMessageException.
                    try
                    {
                        // The stylesheet's output settings apply, but the XML declaration
                        // stays omitted.
                        var outputSettings = xslt.OutputSettings.Clone();
                        outputSettings.OmitXmlDeclaration = true;
                        using (var outputWriter = XmlWriter.Create(writer, outputSettings))
                        {
                            xslt.Transform(documentReader, outputWriter);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format(@"Exception thrown. Error transforming message with stylesheet. Exception={0}", ex));
                        throw new TransformMessageException("Error transforming message with stylesheet", ex);
                    }
                }
                // Read after the inner XmlWriter is disposed, so all of its buffered output has
                // already reached the StringWriter.
                return writer.ToString();
            }
        }

        #endregion
    }

    /// <summary>
    /// Exception throw in the AlarmBaseClass when the class fails to transform an object with XSLT.
    /// </summary>
    public class TransformMessageException : Exception
    {
        /// <summary>
        /// TransformMessageException exception throw in the AlarmBaseClass when the class fails to transform an object with XSLT.
        /// </summary>
        public TransformMessageException() { }

        /// <summary>
        /// TransformMessageException exception throw in the AlarmBaseClass when the class fails to transform an object with XSLT.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public TransformMessageException(string message) : base(message) { }
        /// <summary>
        /// TransformMessageException exception throw in the AlarmBaseClass when the class fails to transform an object with XSLT.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="inner">Inner exception.</param>
        public TransformMessageException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Exception throw in the AlarmBaseClass when the class fails to use the stylesheet incorrectly.
    /// </summary>
    public class TransformMessageStylesheetException : TransformMessageException
    {
        /// <summary>
        /// Line number of the error occuring.
        /// </summary>
        public int LineNumber { get; set; }
        /// <summary>
        /// Linepostion of the error occuring
        /// </summary>
        public int LinePosition { get; set; }

        /// <summary>
        /// TransformMessageStylesheetException exception throw in the AlarmBaseClass when the class fails to use the stylesheet incorrectly.
        /// </summary>
        public TransformMessageStylesheetException() { }
        /// <summary>
        /// TransformMessageStylesheetException exception throw in the AlarmBaseClass when the class fails to use the stylesheet incorrectly.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public TransformMessageStylesheetException(string message) : base(message) { }
        /// <summary>
        /// TransformMessageStylesheetException exception throw in the AlarmBaseClass when the class fails to use the stylesheet incorrectly.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="inner">Inner exception.</param>
        public TransformMessageStylesheetException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Exception throw in the AlarmBaseClass when the class fails to get the body because it is incorrectly formatted.
    /// </summary>
    public class TransformMessageBodyException : TransformMessageException
    {
        /// <summary>
        /// Line number of the error occuring.
        /// </summary>
        public int LineNumber { get; set; }
        /// <summary>
        /// Linepostion of the error occuring
        /// </summary>
        public int LinePosition { get; set; }

        /// <summary>
        /// TransformMessageBodyException exception throw in the AlarmBaseClass when the class fails to get the body because it is incorrectly formatted.
        /// </summary>
        public TransformMessageBodyException() { }
        /// <summary>
        /// TransformMessageBodyException exception throw in the AlarmBaseClass when the class fails to get the body because it is incorrectly formatted.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public TransformMessageBodyException(string message) : base(message) { }
        /// <summary>
        /// TransformMessageBodyException exception throw in the AlarmBaseClass when the class fails to get the body because it is incorrectly formatted.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="inner">Inner exception.</param>
        public TransformMessageBodyException(string message, Exception inner) : base(message, inner) { }
    }
}
