/*
 * Each run times one HTTP call built from the service's settings and records the measured time
 * with the SourceManager. It then picks the resource status in a fixed order: unexpected status
 * code, then failed response tests, then slow answer, else OK. A request that throws before an
 * answer is read sets Error and records no time. The count of slow answers is the only state kept
 * from one run to the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WebServices.Models;
using CYNOVIK.MonitorAgent.WebServices.Models.Data;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace CYNOVIK.MonitorAgent.WebServices.WorkerItems
{
    /// <summary>
    /// Calls one watched web service every PollingInterval seconds and sets its resource: Error
    /// when it cannot be reached, answers with a status not in ExpectedHTTPStatuses or fails its
    /// response tests; Warning when it answered slower than ExpectedResponseTime (milliseconds)
    /// WarnAfterNumberOfExceededExpectedResponseTimes times in a row; else OK.
    /// </summary>
    public class WebRequestWorkerItem : WorkItem
    {
        private readonly MonitoredService _monitoredService;
        private readonly SourceManager _sourceManager;
        /// <summary>
        /// Counts slow answers in a row. Only the OK branch resets it, so an Error run leaves the
        /// count as it was.
        /// </summary>
        private int _exceededExpectedResponseTimes;

        internal WebRequestWorkerItem(MonitoredService monitoredService, ref SourceManager sourceManager, string currentUser, ref IServiceSettings settings)
            : base(monitoredService.PollingInterval * 1000d, currentUser, ref settings)
        {
            WorkItemName = string.Format("WebRequestWorkerItem {0}", monitoredService.Name);
            _monitoredService = monitoredService;
            _sourceManager = sourceManager;
        }

        protected override void Run()
        {
            Check();
        }

        internal void Check()
        {
            Resource resource = _monitoredService.Resource;
            int statusCode;
            string body;
            // Started before the request is built, so the measured time also covers building it,
            // any body upload and reading the whole response.
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                HttpWebRequest request = CreateRequest();

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    // An answer with an error status is still an answer; its status is judged
                    // against the expected ones below.
                    response = (HttpWebResponse)e.Response;
                }

                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    statusCode = (int)response.StatusCode;
                    body = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // Any exception ends the run as Error, whether it comes from building the request,
                // getting no answer, a timeout or reading the body. No response time is recorded
                // and the slow count is not touched.
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = string.Format("Request to '{0}' failed: {1}", _monitoredService.Address, e.Message);
                LogError(resource.LogText, e);
                return;
            }

            stopwatch.Stop();
            double milliseconds = stopwatch.Elapsed.TotalMilliseconds;
            // Recorded for every answer that was read, whatever its status code.
            _sourceManager.AddResponseTime(_monitoredService, new ResponseTimeStatistic(milliseconds));

            // An empty ExpectedHTTPStatuses list accepts any status. For example, 404 against an
            // empty list goes on to the response tests, while 404 against [200] is Error.
            if (_monitoredService.ExpectedHTTPStatuses.Count > 0 && !_monitoredService.ExpectedHTTPStatuses.Contains(statusCode))
            {
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = string.Format("HTTP status {0} is not one of the expected statuses {1}", statusCode, string.Join(",", _monitoredService.ExpectedHTTPStatuses));
            }
            else if (!PassesResponseTests(body))
            {
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = "The response did not pass its response tests";
            }
            else if (_monitoredService.ExpectedResponseTime > 0 && milliseconds > _monitoredService.ExpectedResponseTime)
            {
                _exceededExpectedResponseTimes++;
                if (_exceededExpectedResponseTimes >= _monitoredService.WarnAfterNumberOfExceededExpectedResponseTimes)
                {
                    resource.StatusCode = ResourceStatusCode.Warning;
                    resource.LogText = string.Format("The response time {0:0} ms exceeded the expected {1} ms {2} time(s) in a row", milliseconds, _monitoredService.ExpectedResponseTime, _exceededExpectedResponseTimes);
                }
                else
                {
                    // Slow, but not yet slow often enough in a row, so the status is still OK.
                    resource.StatusCode = ResourceStatusCode.Ok;
                    resource.LogText = string.Empty;
                }
            }
            else
            {
                _exceededExpectedResponseTimes = 0;
                resource.StatusCode = ResourceStatusCode.Ok;
                resource.LogText = string.Empty;
            }
        }

        private HttpWebRequest CreateRequest()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_monitoredService.Address);
            // Under Mono a timed-out request keeps its connection (the socket stays open, the read
            // waits on), and the host's connection limit is shared: each service has a connection
            // group of its own, and what its last request left there is closed first.
            request.ConnectionGroupName = _monitoredService.Name;
            request.ServicePoint.CloseConnectionGroup(request.ConnectionGroupName);
            // A null RequestMethod falls back to GET. Timeout is configured in seconds, while
            // HttpWebRequest takes milliseconds.
            request.Method = _monitoredService.RequestMethod ?? "GET";
            request.Timeout = _monitoredService.Timeout * 1000;

            foreach (var header in _monitoredService.Headers)
            {
                // Content-Type and Accept are properties of the request; any other header is
                // added as it is.
                if (string.Compare(header.Key, "Content-Type", true) == 0)
                    request.ContentType = header.Value;
                else if (string.Compare(header.Key, "Accept", true) == 0)
                    request.Accept = header.Value;
                else
                    request.Headers[header.Key] = header.Value;
            }

            if (_monitoredService.Impersonation.Enabled)
            {
                // DomainUser.ToString() is passed whole as the user name, with no separate domain
                // argument.
                request.Credentials = new NetworkCredential(_monitoredService.Impersonation.DomainUser.ToString(), _monitoredService.Impersonation.Password);
            }

            Certificate certificate = _monitoredService.Certificate;
            if (certificate.Enabled)
            {
                if (certificate.SourceType == SourceType.File)
                {
                    request.ClientCertificates.Add(new X509Certificate2(certificate.File));
                }
                else
                {
                    // From a store, every certificate matching FindType and Value is added.
                    // validOnly is false, so matches that fail validation are added too. The store
                    // is opened read-only and closed once the matches are copied.
                    X509Store store = new X509Store(certificate.Store.Location);
                    store.Open(OpenFlags.ReadOnly);
                    request.ClientCertificates.AddRange(store.Certificates.Find(certificate.Store.FindType, certificate.Store.Value, false));
                    store.Close();
                }
            }

            if (!string.IsNullOrEmpty(_monitoredService.BodyFile))
            {
                // ContentLength has to be set before GetRequestStream. The body is sent here,
                // inside Check's try, so an upload failure gives Error.
                byte[] body = File.ReadAllBytes(_monitoredService.BodyFile);
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            return request;
        }

        /// <summary>
        /// Each test's result joins the ones before it by the test's own operator (AND or OR);
        /// no tests pass.
        /// </summary>
        private bool PassesResponseTests(string body)
        {
            bool? passed = null;

            foreach (ResponseTest test in _monitoredService.ResponseTests ?? Enumerable.Empty<ResponseTest>())
            {
                bool result = Evaluate(test, body);
                // Tests combine left to right with no precedence, and the first test's operator is
                // not used. For example, A true, then B AND false, then C OR true gives (true &&
                // false) || true = true.
                passed = passed == null ? result : test.LogicalOperator == LogicalOperator.AND ? passed.Value && result : passed.Value || result;
            }

            return passed ?? true;
        }

        internal static bool Evaluate(ResponseTest test, string body)
        {
            switch (test.ExpressionType)
            {
                case ExpressionType.RegEx:
                    // Compares the text of the first match with ExpectedResult.
                    return Regex.Match(body, test.Expression).Value == test.ExpectedResult;
                case ExpressionType.RegExIsMatch:
                    // ExpectedResult has to read as true or false, ignoring case, or bool.Parse
                    // throws FormatException.
                    return Regex.IsMatch(body, test.Expression) == bool.Parse(test.ExpectedResult);
                case ExpressionType.XPath:
                    // The body has to be well-formed XML. A node-set result is reduced to its
                    // first node's string value. A number or boolean is turned into text, e.g.
                    // count(//item) over three items gives "3", and a boolean gives "True" or
                    // "False".
                    XPathNavigator navigator = new XPathDocument(new StringReader(body)).CreateNavigator();
                    object value = navigator.Evaluate(test.Expression);
                    if (value is XPathNodeIterator nodes)
                        value = nodes.MoveNext() ? nodes.Current.Value : null;
                    return Convert.ToString(value) == test.ExpectedResult;
                case ExpressionType.JsonPath:
                    // A path that selects nothing gives false. A body that is not JSON makes
                    // JToken.Parse throw.
                    JToken token = JToken.Parse(body).SelectToken(test.Expression);
                    return token != null && token.ToString() == test.ExpectedResult;
                default:
                    return false;
            }
        }
    }
}
