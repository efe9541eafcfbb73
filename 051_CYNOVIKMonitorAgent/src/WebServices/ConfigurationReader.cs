/*
 * Reads an XML settings file into an ExtendedServiceSettings instance and its source manager, then
 * passes the filled settings to the source manager through Init. LoadSettings first calls
 * WaitForFile, which retries an exclusive open of the same path until it works or gives up, and
 * only then parses the XML. Global data goes to the source manager first: machine name,
 * environment, assembly file version, applications and categories. Each WebService element then
 * becomes a MonitoredService. Most bad fields in one service record an error on that service and
 * keep it in the list with a changed polling interval. Failures outside the per-service block end
 * the whole load with only a trace line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using VALRITO.Models.Generic.Base.Windows;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WebServices.Models;

namespace CYNOVIK.MonitorAgent.WebServices
{
    public class ConfigurationReader
    {
        /// <summary>
        /// Used only as the key when a malformed file is reported as a major error on the source
        /// manager.
        /// </summary>
        private string _serviceName;

        public ConfigurationReader(string serviceName)
        {
            _serviceName = serviceName;
        }

        /// <summary>
        /// The settings object is only read and filled through the ref; the variable itself is
        /// never reassigned. The method returns normally in every case. Global values written to
        /// the source manager before a later failure stay written, so a failed load can leave the
        /// source partly updated.
        /// </summary>
        public void LoadSettings(ref ExtendedServiceSettings settings)
        {
            try
            {
                // WaitForFile opens this path exclusively and closes it before returning, so the
                // reader below opens it afresh. When WaitForFile returns false, nothing in this
                // method runs.
                if (WaitForFile(settings.GetFilePath()))
                {
                    // XmlResolver is set to null so the reader does not resolve external entities
                    // or DTDs referenced by the document.
                    using (XmlReader reader = new XmlTextReader(settings.GetFilePath()) { XmlResolver = null })
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // A document that cannot be loaded is reported as a major error under this
                        // service's name and ends the load before any settings are touched.
                        try { xmlDoc.Load(reader); }
                        catch
                        {
                            settings.sourceManager.SetMajorError(_serviceName, string.Format("Configuration Error: Error reading settings file. XML Exception - This is most likely due to invalid XML."));
                            return;
                        }
                        // Every lookup below is relative to the ServiceSettings root. If the root,
                        // Applications or Categories node is missing, the NullReferenceException
                        // reaches the outer catch and only a trace line is written.
                        XmlNode serviceSettings = xmlDoc.SelectSingleNode("/ServiceSettings");

                        #region global settings
                        settings.sourceManager.SetServer(Environment.MachineName);
                        settings.sourceManager.SetEnvironment(settings.Environment);
                        // The version is the file version of the executing assembly, so it
                        // reflects this agent's build and not anything in the settings file.
                        string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                        settings.sourceManager.SetVersion(version);
                        XmlNodeList Applications = serviceSettings.SelectSingleNode("Applications").SelectNodes("Application");
                        // The source's Applications list is replaced only when at least one
                        // Application element exists; with none, the list the source already held
                        // is left in place. This loop has no catch of its own, so a non-numeric
                        // ApplicationId or a missing child element aborts the whole load.
                        if (Applications.Count > 0)
                        {
                            List<Application> monitoredServices = new List<Application>();
                            for (int index = 0; index < Applications.Count; index++)
                            {
                                XmlNode xApplication = Applications[index];                                
                                int applicationId = int.Parse(xApplication.SelectSingleNode("ApplicationId").InnerText);
                                string name = xApplication.SelectSingleNode("Name").InnerText;
                                string description = xApplication.SelectSingleNode("Description").InnerText;
                                monitoredServices.Add(new Application { ApplicationId = applicationId, Name = name, Description = description });
                            }
                            settings.sourceManager.GetSource().Applications = monitoredServices;
                        }

                        // Same rules as for applications: an empty Categories node keeps the
                        // earlier list, and a bad entry aborts the whole load.
                        XmlNodeList Categories = serviceSettings.SelectSingleNode("Categories").SelectNodes("Category");
                        if (Categories.Count > 0)
                        {
                            List<Category> monitoredServices = new List<Category>();
                            for (int index = 0; index < Categories.Count; index++)
                            {
                                XmlNode xCategory = Categories[index];
                                int CategoryId = int.Parse(xCategory.SelectSingleNode("CategoryId").InnerText);
                                string name = xCategory.SelectSingleNode("Name").InnerText;
                                string description = xCategory.SelectSingleNode("Description").InnerText;
                                monitoredServices.Add(new Category { CategoryId = CategoryId, Name = name, Description = description });
                            }
                            settings.sourceManager.GetSource().Categories = monitoredServices;
                        }
                        #endregion

                        #region WebService settings
                        // If the WebServices node is missing, SelectNodes below throws a
                        // NullReferenceException. That exception passes through the rethrowing
                        // catch to the outer one, so MonitoredServices and Init are both skipped.
                        XmlNode webServicesNode = serviceSettings.SelectSingleNode("WebServices");
                        try
                        {
                            List<MonitoredService> monitoredWebServices = new List<MonitoredService>();
                            XmlNodeList webServices = webServicesNode.SelectNodes("WebService");
                            // Each WebService element always adds exactly one MonitoredService to
                            // the list, whether its parsing succeeded or not, so position N in the
                            // list matches the Nth element.
                            for (int index = 0; index < webServices.Count; index++)
                            {
                                // Resource is created here because the MonitoredService
                                // constructor does not create one, and the Name and Description
                                // steps write into it.
                                MonitoredService monitoredWebService = new MonitoredService();
                                monitoredWebService.Resource = new Resource();
                                // Inside this try, each field has its own catch that records a
                                // specific message through SetError and usually rethrows to the
                                // catch at the end of the loop body. SetError keeps only the
                                // latest message, so the stored error describes the field that
                                // stopped parsing.
                                try
                                {
                                    #region Name, Description & CategoryId
                                    // If the Name node is missing, the service gets a placeholder
                                    // before rethrowing; the element at index 3 becomes "No name
                                    // '3'", so it can still be told apart in the list.
                                    try { monitoredWebService.Name = webServices[index].SelectSingleNode("Name").InnerText; monitoredWebService.Resource.Name = monitoredWebService.Name; }
                                    catch { monitoredWebService.Name = string.Format("No name '{0}'", index); monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Name'.")); throw; }

                                    // Unlike most fields, a Description failure is recorded
                                    // without rethrowing, and parsing continues with CategoryId.
                                    try { monitoredWebService.Resource.Description = webServices[index].SelectSingleNode("Description").InnerText; }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Description'.")); }

                                    // CategoryId must be present and integral. A failure rethrows,
                                    // leaving CategoryId at whatever value the new Resource
                                    // already holds.
                                    try { monitoredWebService.Resource.CategoryId = int.Parse(webServices[index].SelectSingleNode("CategoryId").InnerText); }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'CategoryId'. Default category has been set.")); throw; }
                                    #endregion

                                    #region ApplicationId
                                    try
                                    {
                                        // The element itself must exist, because a missing node
                                        // throws from InnerText and stops this service. Its value
                                        // is optional: empty or whitespace text leaves
                                        // Resource.ApplicationId unset.
                                        string xApplicationId = webServices[index].SelectSingleNode("ApplicationId").InnerText;
                                        if (!string.IsNullOrEmpty(xApplicationId) && !string.IsNullOrWhiteSpace(xApplicationId))
                                        {
                                            monitoredWebService.Resource.ApplicationId = int.Parse(xApplicationId);
                                        }
                                    }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'ApplicationId'.")); throw; }
                                    #endregion

                                    #region Address
                                    // The address text is stored as given; no format check is made
                                    // here.
                                    try { monitoredWebService.Address = webServices[index].SelectSingleNode("Address").InnerText; }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Address'.")); throw; }
                                    #endregion

                                    #region PollingInterval
                                    // This field, Timeout, ExpectedResponseTime and
                                    // WarnAfterNumberOfExceededExpectedResponseTimes all use
                                    // int.Parse. int.Parse accepts surrounding whitespace and a
                                    // sign, so " 30 " gives 30 and "-5" is accepted, while "30s"
                                    // throws. None of the four values is range-checked here.
                                    try { monitoredWebService.PollingInterval = int.Parse(webServices[index].SelectSingleNode("PollingInterval").InnerText); }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'PollingInterval'.")); throw; }
                                    #endregion

                                    #region Http Request
                                    #region Timeout
                                    try { monitoredWebService.Timeout = int.Parse(webServices[index].SelectSingleNode("Timeout").InnerText); }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Timeout'.")); throw; }
                                    #endregion

                                    #region ExpectedResponseTime
                                    try { monitoredWebService.ExpectedResponseTime = int.Parse(webServices[index].SelectSingleNode("ExpectedResponseTime").InnerText); }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'ExpectedResponseTime'.")); throw; }
                                    #endregion

                                    #region WarnAfterNumberOfExceededExpectedResponseTimes
                                    try { monitoredWebService.WarnAfterNumberOfExceededExpectedResponseTimes = int.Parse(webServices[index].SelectSingleNode("WarnAfterNumberOfExceededExpectedResponseTimes").InnerText); }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'WarnAfterNumberOfExceededExpectedResponseTimes'.")); throw; }
                                    #endregion

                                    #region RequestMethod
                                    try
                                    {
                                        // The Request element must exist, since its Attributes are
                                        // read with no null check on the node. A missing Request
                                        // throws and stops this service.
                                        XmlAttributeCollection requestAttributes = webServices[index].SelectSingleNode("Request").Attributes;
                                        if (requestAttributes != null)
                                        {
                                            XmlNode requestMethod = requestAttributes.GetNamedItem("Method");
                                            if (requestMethod != null)
                                            {
                                                monitoredWebService.RequestMethod = requestMethod.Value;
                                            }
                                        }
                                        // A missing or empty Method attribute defaults the request
                                        // method to "GET". Any other text is kept as written, case
                                        // included, with no validation.
                                        if (string.IsNullOrEmpty(monitoredWebService.RequestMethod))
                                        {
                                            monitoredWebService.RequestMethod = "GET";
                                        }
                                    }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse attributes of 'Request'.")); throw; }
                                    #endregion

                                    #region Impersonation
                                    try
                                    {
                                        // Request/Impersonation and its Enabled attribute are
                                        // required even when impersonation is not used. bool.Parse
                                        // accepts only "true" or "false", ignoring case and
                                        // surrounding whitespace, so "yes" or "1" stops this
                                        // service.
                                        XmlAttributeCollection impersonationAttributes = webServices[index].SelectSingleNode("Request/Impersonation").Attributes;
                                        monitoredWebService.Impersonation.Enabled = bool.Parse(impersonationAttributes.GetNamedItem("Enabled").Value);
                                    }
                                    catch
                                    {
                                        monitoredWebService.SetError(string.Format("Configuration Error: Cannot parse whether impersonation is enabled.")); throw;
                                    }
                                    // Username and password failures here are recorded without
                                    // rethrowing. Credentials are set only when both values are
                                    // non-blank. If either is missing, an error is recorded and
                                    // the existing Impersonation object keeps Enabled true, with
                                    // no DomainUser or Password assigned by this code.
                                    if (monitoredWebService.Impersonation.Enabled)
                                    {
                                        string username = "";
                                        string password = "";
                                        try { username = webServices[index].SelectSingleNode("Request/Impersonation/Username").InnerText; }
                                        catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Request/Impersonation/Username")); }
                                        try { password = webServices[index].SelectSingleNode("Request/Impersonation/Password").InnerText; }
                                        catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Request/Impersonation/Password")); }
                                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrWhiteSpace(username))
                                        {
                                            if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(password))
                                            {
                                                monitoredWebService.SetError(string.Format("Configuration Error: Impersonation username defined but no password!"));
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(password) && !string.IsNullOrWhiteSpace(password))
                                        {
                                            if (string.IsNullOrEmpty(username) || string.IsNullOrWhiteSpace(username))
                                            {
                                                monitoredWebService.SetError(string.Format("Configuration Error: Impersonation password defined but no username!"));
                                            }
                                        }
                                        // Only with both values non-blank is Impersonation
                                        // replaced by a new object. The username goes through the
                                        // explicit DomainUser conversion.
                                        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrEmpty(username) && !string.IsNullOrWhiteSpace(password) && !string.IsNullOrEmpty(password))
                                        {
                                            monitoredWebService.Impersonation = new Impersonation
                                            {
                                                Enabled = true,
                                                DomainUser = (DomainUser)username,
                                                Password = password
                                            };
                                        }
                                    }
                                    #endregion

                                    #region Headers
                                    // SelectNodes returns an empty list when there are no Header
                                    // elements, so a request without headers adds none and the
                                    // loop below does nothing.
                                    XmlNodeList xHeaders = null;
                                    try { xHeaders = webServices[index].SelectNodes("Request/Headers/Header"); }
                                    catch
                                    {
                                        monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Headers/Header'."));
                                        throw;
                                    }
                                    try
                                    {
                                        // Each of these cases lands in the catch below with the
                                        // same message and stops this service: a Header with no
                                        // Name attribute (NullReferenceException), a blank name or
                                        // value (ArgumentNullException), or a repeated name
                                        // (Dictionary.Add throws).
                                        for (int headerIndex = 0; headerIndex < xHeaders.Count; headerIndex++)
                                        {
                                            string name = xHeaders[headerIndex].Attributes.GetNamedItem("Name").Value;
                                            string value = xHeaders[headerIndex].InnerText;
                                            if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(name))
                                            {
                                                throw new ArgumentNullException("headerName must not be empty!");
                                            }
                                            if (string.IsNullOrEmpty(value) || string.IsNullOrWhiteSpace(value))
                                            {
                                                throw new ArgumentNullException("header's value must not be empty!");
                                            }
                                            monitoredWebService.Headers.Add(name, value);
                                        }
                                    }
                                    catch
                                    {
                                        monitoredWebService.SetError(string.Format("Configuration Error: Could not parse Header's 'Name' attribute and/or innerText. This could be due to invalid XML or empty value(s)."));
                                        throw;
                                    }
                                    #endregion

                                    #region BodyFile
                                    // Declared outside the try so the catch can read what the try
                                    // set before throwing. It stays empty when the node is
                                    // missing.
                                    string extraMessage = "";
                                    try
                                    {
                                        // Request/RequestBodyFile must be present but may be
                                        // empty, in which case BodyFile stays null. A non-empty
                                        // path is checked with File.Exists, relative to the
                                        // process's current directory if not absolute.
                                        // extraMessage is set before the throw so the catch
                                        // appends the FileNotFound note to its message.
                                        string xBodyFile = webServices[index].SelectSingleNode("Request/RequestBodyFile").InnerText;
                                        if (!string.IsNullOrWhiteSpace(xBodyFile) && !string.IsNullOrEmpty(xBodyFile))
                                        {
                                            if (!File.Exists(xBodyFile))
                                            {
                                                extraMessage = " Error: 'FileNotFound'";
                                                throw new FileNotFoundException(string.Format("Could not load file '{0}'.", xBodyFile));
                                            }
                                            monitoredWebService.BodyFile = xBodyFile;
                                        }
                                    }
                                    catch
                                    {
                                        var errorMessage = string.Format("Configuration Error: Could not parse 'Request/RequestBodyFile'.{0}", extraMessage);
                                        monitoredWebService.SetError(errorMessage);
                                        throw;
                                    }
                                    #endregion

                                    #region ClientCertificate
                                    Certificate certificate = monitoredWebService.Certificate;
                                    // The ClientCertificate element and its Enabled attribute are
                                    // required even when no certificate is used; a missing node or
                                    // a non-boolean value stops this service.
                                    try { certificate.Enabled = bool.Parse(webServices[index].SelectSingleNode("Request/ClientCertificate").Attributes.GetNamedItem("Enabled").Value); }
                                    catch
                                    {
                                        monitoredWebService.SetError(string.Format("Configuration Error: Could not parse whether 'ClientCertificate' is enabled."));
                                        throw;
                                    }
                                    if (certificate.Enabled)
                                    {
                                        // Enum.Parse here is case-sensitive and also accepts
                                        // numeric strings, so Source must match a SourceType name
                                        // exactly. A value other than File or Store passes without
                                        // any further certificate settings being read.
                                        try { certificate.SourceType = (SourceType)Enum.Parse(typeof(SourceType), webServices[index].SelectSingleNode("Request/ClientCertificate/Source").InnerText); }
                                        catch
                                        {
                                            monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Request/ClientCertificate/Source'."));
                                            throw;
                                        }
                                        if (certificate.SourceType == SourceType.File)
                                        {
                                            try { certificate.File = webServices[index].SelectSingleNode("Request/ClientCertificate/File").InnerText; }
                                            catch
                                            {
                                                monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Request/ClientCertificate/File'."));
                                                throw;
                                            }
                                            // The certificate file is only checked for existence.
                                            // If it is missing, an error is recorded and
                                            // FileNotFoundException stops this service.
                                            if (!File.Exists(certificate.File))
                                            {
                                                monitoredWebService.SetError(string.Format("Configuration Error: Certification File not found."));
                                                throw new FileNotFoundException(string.Format("File '{0}' not found.", certificate.File));
                                            }
                                        }
                                        else if (certificate.SourceType == SourceType.Store)
                                        {
                                            // Location, FindType and Value are all required for a
                                            // store source. On a bad enum name, the message lists
                                            // every valid name from Enum.GetNames, so the list
                                            // always matches the enum.
                                            try { certificate.Store.Location = (StoreLocation)Enum.Parse(typeof(StoreLocation), webServices[index].SelectSingleNode("Request/ClientCertificate/Store/Location").InnerText); }
                                            catch
                                            {
                                                monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Request/ClientCertificate/Store/Location'. The value can only be one of the following: {0}.", string.Join(",", Enum.GetNames(typeof(StoreLocation)))));
                                                throw;
                                            }
                                            try { certificate.Store.FindType = (X509FindType)Enum.Parse(typeof(X509FindType), webServices[index].SelectSingleNode("Request/ClientCertificate/Store/FindType").InnerText); }
                                            catch
                                            {
                                                monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Request/ClientCertificate/Store/FindType'. The value can only be one of the following: {0}.", string.Join(",", Enum.GetNames(typeof(X509FindType)))));
                                                throw;
                                            }
                                            try { certificate.Store.Value = webServices[index].SelectSingleNode("Request/ClientCertificate/Store/Value").InnerText; }
                                            catch
                                            {
                                                monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Request/ClientCertificate/Store/Value'."));
                                                throw;
                                            }
                                        }
                                    }
                                    #endregion
                                    #endregion
                                    #region ResponseTest stuffs
                                    // ResponseTests gets a list only here. If an earlier step
                                    // rethrows, ResponseTests on that service stays null, unlike
                                    // Headers or ExpectedHTTPStatuses, which the constructor
                                    // creates.
                                    XmlNodeList responseTests = null;
                                    try
                                    {
                                        responseTests = webServices[index].SelectNodes("ResponseTests/ResponseTest");
                                        monitoredWebService.ResponseTests = new List<ResponseTest>();
                                    }
                                    catch
                                    {
                                        monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'ResponseTests/ResponseTest'."));
                                        throw;
                                    }
                                    // Each test needs ExpressionType, Expression and
                                    // ExpectedResult. A failure in any test stops this service;
                                    // tests already added stay in the list and later ones are not
                                    // read.
                                    for (int responseIndex = 0; responseIndex < responseTests.Count; responseIndex++)
                                    {
                                        ResponseTest responseTest = new ResponseTest();
                                        try { responseTest.ExpressionType = (ExpressionType)Enum.Parse(typeof(ExpressionType), responseTests[responseIndex].SelectSingleNode("ExpressionType").InnerText); }
                                        catch
                                        {
                                            monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'ExpressionType'. Valid values are: {0}.", string.Join(",", Enum.GetNames(typeof(ExpressionType)))));
                                            throw;
                                        }
                                        try { responseTest.Expression = responseTests[responseIndex].SelectSingleNode("Expression").InnerText; }
                                        catch
                                        {
                                            monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'Expression'."));
                                            throw;
                                        }
                                        try { responseTest.ExpectedResult = responseTests[responseIndex].SelectSingleNode("ExpectedResult").InnerText; }
                                        catch
                                        {
                                            monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'ExpectedResult'."));
                                            throw;
                                        }
                                        try
                                        {
                                            // LogicalOperator is optional. A missing or empty
                                            // element leaves the enum's default value, while
                                            // non-empty text that is not a LogicalOperator name
                                            // stops this service.
                                            if (responseTests[responseIndex].SelectSingleNode("LogicalOperator") != null && !string.IsNullOrEmpty(responseTests[responseIndex].SelectSingleNode("LogicalOperator").InnerText))
                                            {
                                                responseTest.LogicalOperator = (LogicalOperator)Enum.Parse(typeof(LogicalOperator), responseTests[responseIndex].SelectSingleNode("LogicalOperator").InnerText);
                                            }
                                        }
                                        catch
                                        {
                                            monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'LogicalOperator'."));
                                            throw;
                                        }
                                        monitoredWebService.ResponseTests.Add(responseTest);
                                    }
                                    #endregion
                                    try
                                    {
                                        // The text is a comma-separated list; "200,301" adds 200
                                        // and 301 to the list the constructor created, and "200,
                                        // 301" also works because int.Parse accepts the space.
                                        // Split always returns at least one element, so an empty
                                        // element yields one empty string whose int.Parse fails
                                        // and stops this service.
                                        string[] expectedStatuses = webServices[index].SelectSingleNode("ExpectedHTTPStatuses").InnerText.Split(',');
                                        if (expectedStatuses.Count() > 0)
                                        {
                                            foreach (string xStatus in expectedStatuses)
                                            {
                                                monitoredWebService.ExpectedHTTPStatuses.Add(int.Parse(xStatus));
                                            }
                                        }
                                    }
                                    catch { monitoredWebService.SetError(string.Format("Configuration Error: Could not parse 'ExpectedHTTPStatuses'.")); throw; }
                                }
                                catch (Exception e)
                                {
                                    // A rethrown field error ends parsing for this service only.
                                    // The exception is traced, PollingInterval is overwritten with
                                    // 36000, and the partly filled service, carrying its error, is
                                    // still added below.
                                    Trace.WriteLine(string.Format("Exception '{0}'.", e.ToString()));
                                    monitoredWebService.PollingInterval = 36000;
                                }
                                monitoredWebServices.Add(monitoredWebService);
                            }
                            // MonitoredServices is replaced as a whole, then Init receives the
                            // filled settings. Both steps are skipped if anything outside the
                            // per-service catch throws first.
                            settings.MonitoredServices = monitoredWebServices;
                            settings.sourceManager.Init(settings);
                        }
                        catch
                        {
                            throw;
                        }
                        #endregion
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure not handled above ends here and is only written to Trace. Examples
                // are a missing Applications, Categories or WebServices node, a bad application or
                // category entry, or a failed version lookup.
                Trace.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Returns true once the file can be opened for reading and writing with no sharing and one
        /// byte read; otherwise it keeps retrying. Each failure is traced and followed by a 500 ms
        /// sleep. The limit is checked after the counter is incremented, so it gives up on the
        /// eleventh failed attempt, after ten sleeps of about five seconds in total. Any exception
        /// counts as a failure, so a missing file or no write permission also ends in false after
        /// the same retries.
        /// </summary>
        private bool WaitForFile(string fullPath)
        {
            int numTries = 0;
            while (true)
            {
                ++numTries;
                try
                {
                    // Attempt to open the file exclusively.
                    using (FileStream fs = new FileStream(fullPath,
                        FileMode.Open, FileAccess.ReadWrite,
                        FileShare.None, 100))
                    {
                        // An empty file returns -1 here without throwing, so it also counts as
                        // ready.
                        fs.ReadByte();

                        // If we got this far the file is ready
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format("WaitForFile {0} failed to get an exclusive lock: {1}",
                        fullPath, ex.ToString()));

                    if (numTries > 10)
                    {
                        Trace.WriteLine(string.Format("WaitForFile {0} giving up after 10 tries",
                            fullPath));
                        return false;
                    }

                    // Wait for the lock to be released
                    System.Threading.Thread.Sleep(500);
                }
            }
            // numTries includes the successful attempt, so success on the first try reports 1.
            Trace.WriteLine(string.Format("WaitForFile {0} returning true after {1} tries",
                    fullPath, numTries));
            return true;
        }

    }
}
