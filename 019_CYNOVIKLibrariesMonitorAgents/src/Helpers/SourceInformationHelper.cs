/*
 * Builds a snapshot of the running agent and writes it as README.txt and README.html in the
 * program folder. The snapshot covers its settings, host, start time, folder, version and one
 * entry per API connection. WriteSourceInformation drives the flow: GenerateModel fills a
 * SourceInformationModel, then the text and HTML generators each render that same model, and
 * WriteToFile saves each result. The HTML comes from an embedded template whose placeholders are
 * replaced one by one. The text file is built line by line, with PadString aligning its columns.
 * The methods share no state beyond the model passed between them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using CYNOVIK.Libraries.MonitorAgents.Models;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Service.Contracts;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.MonitorAgents.Helpers
{
    internal class SourceInformationHelper
    {
        internal static void WriteSourceInformation(IServiceSettings _settings, string _version, System.Collections.Generic.List<ApiConnection> _apiConnections)
        {
            // Uses the program's folder rather than the working directory, which can differ
            // when run as a service; under Mono the main module is the runtime, not the program.
            var path = AppDomain.CurrentDomain.BaseDirectory;

            // The model is built once, so both files carry the same start time and connection
            // list.
            var sim = SourceInformationHelper.GenerateModel(_settings, _version, _apiConnections, path);

            // Create the Text file
            var textFileContent = SourceInformationHelper.GenerateTextFileContent(sim);
            // WriteToFile replaces any README left from an earlier start; if this write throws,
            // the HTML file is not written.
            SourceInformationHelper.WriteToFile(Path.Combine(path, "README.txt"), textFileContent);

            // Create the HTML file
            var htmlFileContent = SourceInformationHelper.GenerateHtmlFileContent(sim);
            SourceInformationHelper.WriteToFile(Path.Combine(path, "README.html"), htmlFileContent);
        }

        /// <summary>
        /// Copies scalar settings into a new model and adds one connection per API connection, in
        /// list order; an empty list gives a model with no connections.
        /// </summary>
        internal static SourceInformationModel GenerateModel(
            IServiceSettings _settings, 
            string _version, 
            System.Collections.Generic.List<ApiConnection> _apiConnections,
            string _path)
        {
            var sim = new SourceInformationModel();

            // Generate property values
            sim.AgentType = _settings.ServiceName;
            sim.MachineName = System.Environment.MachineName;
            // Local time in the current culture's default format, taken when the model is built.
            sim.LastStarted = DateTime.Now.ToString();
            sim.Folder = _path;
            sim.Environment = _settings.Environment;
            sim.DebugFlag = _settings.EnableDebugOutput;
            // Throws NullReferenceException if _version is null.
            sim.Version = _version.ToString();

            foreach (var apiConnection in _apiConnections)
            {
                var connection = new SourceInformationConnection();
                // Every connection gets the same name, built from service and machine, e.g. "Agent
                // on HOST"; only URI and key tell connections apart.
                connection.Name = string.Format("{0} on {1}", _settings.ServiceName, System.Environment.MachineName);
                // The polling interval is fixed at 60 rather than taken from the API connection,
                // and Description stays null.
                connection.PollingInterval = 60;
                connection.Uri = apiConnection.Uri;
                connection.XApiKey = apiConnection.XApiKey;

                sim.Connections.Add(connection);
            }

            return sim;
        }

        /// <summary>
        /// Creates the file or replaces its whole content, written as UTF-8.
        /// </summary>
        internal static void WriteToFile(string filePath, string content)
        {
            File.WriteAllText(filePath, content);
        }

        internal static string GenerateHtmlFileContent(SourceInformationModel sim)
        {
            // Loads the HTML template embedded in this helper's assembly; any placeholder below
            // that the template lacks simply has no effect.
            var result = EmbeddedResources.GetString(string.Format("IM.Libraries.MonitorAgents.Templates.SourceInformationTemplate.cshtml"), Assembly.GetAssembly(typeof(SourceInformationHelper)));
            var number = 1;
            var connectionsString = new StringBuilder();

            // Native values
            result = Regex.Replace(result, "{{AgentType}}", sim.AgentType ?? "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            result = Regex.Replace(result, "{{MachineName}}", sim.MachineName ?? "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            result = Regex.Replace(result, "{{LastStarted}}", sim.LastStarted ?? "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            result = Regex.Replace(result, "{{Folder}}", sim.Folder ?? "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            result = Regex.Replace(result, "{{Environment}}", sim.Environment ?? "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            result = Regex.Replace(result, "{{Version}}", sim.Version ?? "", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Connections
            foreach (var con in sim.Connections)
            {
                // Each connection becomes a numbered block, starting at #1, showing its JSON
                // quick-add text, URI and key.
                var quickAdd = con.GenerateQuickAdd();

                connectionsString.AppendLine(string.Format(@"<h3>Connection #{0}</h3>
    <table>
        <tr>
            <td>Quick Add</td>
            <td><pre><code>{1}</code></pre></td>
        </tr>
        <tr>
            <td>Service URI</td>
            <td>{2}</td>
        </tr>
        <tr>
            <td>Authentication Key</td>
            <td>{3}</td>
        </tr>
    </table>", number, quickAdd, con.Uri, con.XApiKey));
                number++;
            }

            // Replaced after the loop so all connection blocks land in one place; with no
            // connections the placeholder is removed and nothing takes its place.
            result = Regex.Replace(result, "{{%Connections%}}", connectionsString.ToString(), RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Debug flag
            var dbg = sim.DebugFlag == true ? "checked" : "";
            result = Regex.Replace(result, "{{%DebugFlag%}}", string.Format("<input type=\"checkbox\" {0} disabled> {1}", dbg, sim.DebugFlag), RegexOptions.IgnoreCase | RegexOptions.Multiline);

            return result;
        }

        /// <summary>
        /// Reads the manifest resource named ns + "." + res from the executing assembly as text; if
        /// no resource has that name the stream is null and the StreamReader constructor throws
        /// ArgumentNullException.
        /// </summary>
        internal static string GetEmbeddedResource(string ns, string res)
        {
            using (var reader = new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ns + "." + res)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes a header line and seven aligned "Title: 'value'" rows, then a numbered section
        /// per connection, followed by fixed usage instructions.
        /// </summary>
        internal static string GenerateTextFileContent(SourceInformationModel sim)
        {
            StringBuilder fileContent = new StringBuilder();

            fileContent.AppendLine("# This file is auto generated on startup");
            fileContent.AppendLine(SourceInformationHelper.PadString("Agent Type", sim.AgentType, 20, "'"));
            fileContent.AppendLine(SourceInformationHelper.PadString("Machine Name", sim.MachineName, 20, "'"));
            fileContent.AppendLine(SourceInformationHelper.PadString("Last Started", sim.LastStarted, 20, "'"));
            fileContent.AppendLine(SourceInformationHelper.PadString("Folder", sim.Folder, 20, "'"));
            fileContent.AppendLine(SourceInformationHelper.PadString("Environment", sim.Environment, 20, "'"));
            fileContent.AppendLine(SourceInformationHelper.PadString("Debug flag", sim.DebugFlag.ToString(), 20, "'"));
            fileContent.AppendLine(SourceInformationHelper.PadString("Version", sim.Version, 20, "'"));

            var nr = 1;
            foreach (var connection in sim.Connections)
            {
                fileContent.AppendLine();
                fileContent.AppendLine(string.Format("-- API Connection: #{0} --", nr++));
                // Connection rows pass width 21 and no quote character, so their values are not
                // wrapped in quotes.
                fileContent.AppendLine(SourceInformationHelper.PadString("Service URI", connection.Uri, 21));
                fileContent.AppendLine(SourceInformationHelper.PadString("Authentication Key", connection.XApiKey, 21));
                // Same JSON as GenerateQuickAdd, so the text and HTML files show identical
                // quick-add data.
                fileContent.AppendLine(SourceInformationHelper.PadString("Quick Add", JsonConvert.SerializeObject(connection), 21));
            }
            fileContent.AppendLine();


            fileContent.Append(@"










# In order to use this Monitoring agent from Gallerel Web Client you must create a Monitor Agent Configuration that points to one of the API Connections listed above:
1. Add/Modify a Monitoring Agent Configuration: https://docs.example/Documentation/WebClient?doc=/5.%20Administration/2.%20Monitor/2.%20Monitor%20Agents/Features/Add%20or%20manage%20Monitor%20Agent
    1.1 Use the Quick Add information to get you started with ease
2.  Enter a polling interval for this source. A short poll interval might affect performance, tune this setting according to your needs and resources.
3.  Save
4. Use Remote Configuration to configure the Monitoring Agent: https://docs.example/Documentation/WebClient?doc=/5.%20Administration/2.%20Monitor/2.%20Monitor%20Agents/Features/How%20do%20I%20configure%20a%20Monitor%20Agent
5. Create Monitor Views for your business/stakeholders: https://docs.example/Documentation/WebClient?doc=/5.%20Administration/2.%20Monitor/1.%20Monitor%20Views/Features/Add%20or%20manage%20Monitor%20View
6. Stay secure and efficient, make sure to update the Monitoring Agent from time to time


Send feedback and bug reports to:
support@vendor.example");
            return fileContent.ToString();
        }

        /// <summary>
        /// Pads the title to a column of spaceLength characters after ": " and wraps the value in
        /// fnuttValue on both sides. For example, ("Version", "1.2", 20, "'") gives "Version: "
        /// plus 13 spaces plus "'1.2'". A title longer than spaceLength makes the count negative,
        /// and new string throws ArgumentOutOfRangeException. A null value prints as empty.
        /// </summary>
        private static string PadString(string title, string value, int spaceLength, string fnuttValue = "")
        {
            return string.Format("{0}: {1}{2}{3}{2}", title, new string(' ', spaceLength - title.Length), fnuttValue, value);
        }
    }
}
