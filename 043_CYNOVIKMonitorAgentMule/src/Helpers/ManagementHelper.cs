/*
 * Runs Mule management commands over SSH through an interactive shell and turns their text replies
 * into collections or log entries. Instance methods share one connection: Init opens it from the
 * Server, Port, User, Password and ConnectionTimeout properties, GetApplications, GetEndPoints and
 * GetConnectors write commands to it, and Dispose closes it. The static actions instead look up a
 * MuleObject in the settings by server name and open a fresh connection per command through
 * executeCommandSsh, then only log what the reply reports. Every read stops at the first $ or %
 * character, which is taken as the shell prompt. Names put into commands are checked by
 * isSafeArgument first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using log4net;
using CYNOVIK.MonitorAgent.Mule.Models;

namespace CYNOVIK.MonitorAgent.Mule.Helpers
{
    public class ManagementHelper
    {
        /// <summary>
        /// Static, so one logger is shared by all instances and by the static action methods.
        /// </summary>
        private static ILog log = LogManager.GetLogger("IM Monitor Agent - Mule (ManagementHelper)");
        private const String prompt = @"%";
        /// <summary>
        /// Written at the start of the instance methods' log messages; the static methods have no
        /// correlation id.
        /// </summary>
        private Guid correlationId;
        public String Server { get; set; }
        public Int32 Port { get; set; }
        public String User { get; set; }
        public String Password { get; set; }
        /// <summary>
        /// Read by Init as seconds, because it fills the seconds field of TimeSpan(days, hours,
        /// minutes, seconds); 30 gives a 30-second connect timeout.
        /// </summary>
        public Int32 ConnectionTimeout { get; set; }
        /// <summary>
        /// Set by Init before connecting; shellStream is set only once the connection has
        /// succeeded, and both stay null until Init runs.
        /// </summary>
        private SshClient sshClient;
        private ShellStream shellStream;

        public ManagementHelper(Guid correlationId)
        {
            this.correlationId = correlationId;
        }

        /// <summary>
        /// Must be called before the three Get methods, which write to shellStream without checking
        /// it. Returns false only when Connect throws a SocketException; any other exception from
        /// Connect or from opening the shell reaches the caller.
        /// </summary>
        public Boolean Init()
        {
            var authenticationMethod = new AuthenticationMethod[] { new PasswordAuthenticationMethod(User, Password) };

            var connectionInfo = new ConnectionInfo(Server, Port, User, authenticationMethod);
            connectionInfo.Timeout = new TimeSpan(0, 0, 0, ConnectionTimeout);
            sshClient = new SshClient(connectionInfo);
            try
            {
                sshClient.Connect();
            }
            catch (SocketException se)
            {
                log.Error(string.Format("{0} Could not connect to Mule Instance, {1}", correlationId, se));
                return false;
            }

            // Terminal modes sent with the pseudo-terminal request, passed as given.
            Dictionary<TerminalModes, uint> modes = new Dictionary<TerminalModes, uint>();

            modes.Add(TerminalModes.TTY_OP_OSPEED, 129);
            modes.Add(TerminalModes.TTY_OP_ISPEED, 128);


            // Opens a pseudo-terminal of 256 columns by 256 rows, 512 by 512 pixels, with a
            // 1024-byte buffer.
            shellStream = sshClient.CreateShellStream("Terminal", 256, 256, 512, 512, 1024, modes);
            // Consumes the login banner up to the first prompt character, so the next Expect in
            // executeCommand returns only what the command prints.
            shellStream.Expect(new Regex(@"([$%])"));
            return true;
        }

        /// <summary>
        /// The class does not declare IDisposable, so callers have to call this themselves. The
        /// null checks cover Init never having run, or having returned before the stream was
        /// created.
        /// </summary>
        public void Dispose()
        {
            if (shellStream != null)
            {
                shellStream.Close();
            }
            if (sshClient != null)
            {
                sshClient.Disconnect();
            }
        }


        /// <summary>
        /// Expect returns the text read up to and including the first $ or % character, so a $ or %
        /// inside the command's own output ends the read there.
        /// </summary>
        private String executeCommand(String command)
        {
            shellStream.WriteLine(command);
            return shellStream.Expect(new Regex(@"([$%])"));
        }


        /// <summary>
        /// Runs "mule apps" on the shared shell and maps each listed application name to the last
        /// boolean on its row. Rows that match neither row shape are skipped without notice.
        /// </summary>
        public Dictionary<String, Boolean> GetApplications()
        {
            String command = "mule apps";
            String response = executeCommand(command);

            if (log.IsDebugEnabled)
            {
                log.Debug(String.Format("{0} GetApplications(), {1}, {2}", correlationId, command, response));
            }

            // Keyed by application name; the value is the column marked Initialized, not the
            // Stopped column.
            Dictionary<String, Boolean> applications = new Dictionary<String, Boolean>();
            var RegExOptions = RegexOptions.Multiline | RegexOptions.IgnoreCase;

            // Built as two alternatives joined by "|". Groups 1 to 9 belong to a row with a full
            // start date (name, day, month, day of month, time, zone, year, stopped, initialized),
            // and groups 10 to 12 belong to a row whose start date is the word null (name,
            // stopped, initialized).
            StringBuilder pattern = new StringBuilder();

            //Application define by user
            pattern.Append("([-_.A-Za-z0-9]*)");

            pattern.Append(@"[ ]+");                             //Separator

            pattern.Append("(Mon|Tue|Wed|Thu|Fri|Sat|Sun)");     //StartDate Day
            pattern.Append(" ");                                 //Separator
            pattern.Append("(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)");   //Start Month
            pattern.Append(" ");                                 //Separator
            pattern.Append("([0-9]{1,2})");                      //StartDate Month day
            pattern.Append(" ");                                 //Separator
            pattern.Append("([0-9]{1,2}:[0-9]{1,2}:[0-9]{1,2})");//StartDate hour
            pattern.Append(" ");                                 //Separator
            pattern.Append("([A-Z]{3,4})");                      //Time zone
            pattern.Append(" ");                                 //Separator
            pattern.Append("([0-9]{4,4})");                      //Year
            pattern.Append(" ");                                 //Separator

            pattern.Append("(true|false)");                      //Stopped
            pattern.Append(@"[ ]+");                             //Separator
            pattern.Append("(true|false)");                      //Initialized


            pattern.Append("|");   //   |

            //Application whitout start date. Here is where the 'null' appears
            pattern.Append("([-_.A-Za-z0-9]*)");                 //Application define by user
            pattern.Append(@"[ ]+");                             //Separator
            pattern.Append("null");                              //Start date null term
            pattern.Append(@"[ ]+");                             //Separator

            pattern.Append("(true|false)");                      //Stopped
            pattern.Append(@"[ ]+");                             //Separator
            pattern.Append("(true|false)");                      //Initialized



            // IgnoreCase lets "True" or "FALSE" match the boolean columns as well as lower case.
            MatchCollection matchCollection = Regex.Matches(response, pattern.ToString(), RegExOptions);
            foreach (Match match in matchCollection)
            {
                try
                {
                    // A non-empty group 1 means the dated alternative matched. The name groups use
                    // "*", so a match with an empty name leaves both group 1 and group 10 empty,
                    // and that match is skipped. For example, "orders-app   null   false   true"
                    // fills group 10 with "orders-app", group 11 with "false" and group 12 with
                    // "true", so the entry stored is orders-app mapped to true.
                    if (match.Groups[1].Length > 0)
                    {
                        applications.Add(match.Groups[1].Value, Boolean.Parse(match.Groups[9].Value));
                    }
                    else if (match.Groups[10].Length > 0)
                    {
                        applications.Add(match.Groups[10].Value, Boolean.Parse(match.Groups[12].Value));
                    }
                }
                catch (Exception e)
                {
                    // A name listed twice makes Add throw; the error is logged here and the first
                    // value is kept.
                    log.Error("GetApplications(), " + e.Message);
                }
            }

            return applications;
        }

        /// <summary>
        /// Returns an empty list without sending anything when the name fails isSafeArgument, and
        /// an empty list when no row of the reply matches.
        /// </summary>
        public List<EndPoint> GetEndPoints(String application)
        {
            List<EndPoint> endPoints = new List<EndPoint>();
            if (!isSafeArgument(application))
            {
                log.Error(String.Format("{0} GetEndPoints(), invalid application name", correlationId));
                return endPoints;
            }

            // A null application passes isSafeArgument and is formatted as an empty string, giving
            // "mule endpoints -a ".
            String command = String.Format("mule endpoints -a {0}", application);
            String response = executeCommand(command);

            if (log.IsDebugEnabled)
            {
                log.Debug(String.Format("{0} GetEndPoints(), {1}, {2}", correlationId, command, response));
            }

            var RegExOptions = RegexOptions.Multiline | RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("([-_.A-Za-z0-9]+)"); //EndPoint name
            pattern.Append(@"[ ]+");             //Separator
            // The address column also allows "/" and ":", so URL-style addresses match as one
            // token.
            pattern.Append("([-_./:A-Za-z0-9]+)"); //Adress
            pattern.Append(@"[ ]+");             //Separator
            pattern.Append("([-_.A-Za-z0-9]+)"); //EndPoint flow
            pattern.Append(@"[ ]+");             //Separator
            pattern.Append("(true|false)");      //Inbound true, else false
            pattern.Append(@"[ ]+");             //Separator
            pattern.Append("(true|false)");      //Outbound true, else false
            pattern.Append(@"[ ]+");             //Separator
            pattern.Append("(true|false)");      //Connected true, else false


            MatchCollection matchCollection = Regex.Matches(response, pattern.ToString(), RegExOptions);
            EndPoint endPoint;
            foreach (Match match in matchCollection)
            {
                // Boolean.Parse cannot fail here: groups 4 to 6 only capture true or false in some
                // letter case, and Boolean.Parse ignores case.
                endPoint = new EndPoint
                {
                    Name = match.Groups[1].Value,
                    Address = match.Groups[2].Value,
                    Flow = match.Groups[3].Value,
                    Inbound = Boolean.Parse(match.Groups[4].Value),
                    Outbound = Boolean.Parse(match.Groups[5].Value),
                    Connected = Boolean.Parse(match.Groups[6].Value)
                };
                endPoints.Add(endPoint);
            }
            return endPoints;
        }

        /// <summary>
        /// Same flow as GetEndPoints, with "mule connectors" and four columns per row.
        /// </summary>
        public List<Connector> GetConnectors(String application)
        {
            List<Connector> connectors = new List<Connector>();
            if (!isSafeArgument(application))
            {
                log.Error(String.Format("{0} GetConnectors(), invalid application name", correlationId));
                return connectors;
            }

            String command = String.Format("mule connectors -a {0}", application);
            String response = executeCommand(command);

            if (log.IsDebugEnabled)
            {
                log.Debug(String.Format("{0} GetConnectors(), {1}, {2}", correlationId, command, response));
            }

            var RegExOptions = RegexOptions.Multiline | RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("([-_.A-Za-z0-9]+)"); //Connector name
            pattern.Append(@"[ ]+");             //Separator
            pattern.Append("([-_./:A-Za-z0-9]+)"); //Protocol
            pattern.Append(@"[ ]+");             //Separator
            pattern.Append("(true|false)");      //Started true, else false
            pattern.Append(@"[ ]+");             //Separator
            pattern.Append("(true|false)");      //Disposed true, else false
            // Because the pattern ends with a separator, a row only matches when at least one
            // space follows the disposed column.
            pattern.Append(@"[ ]+");             //Separator

            MatchCollection matchCollection = Regex.Matches(response, pattern.ToString(), RegExOptions);
            Connector connector;
            foreach (Match match in matchCollection)
            {
                // The Protocol column is captured with the same character set used for endpoint
                // addresses.
                connector = new Connector
                {
                    Name = match.Groups[1].Value,
                    Protocol = match.Groups[2].Value,
                    Started = Boolean.Parse(match.Groups[3].Value),
                    Disposed = Boolean.Parse(match.Groups[4].Value)
                };
                connectors.Add(connector);
            }
            return connectors;
        }


        /// <summary>
        /// The application argument is read as "server/app". The app part goes into the command and
        /// the server part selects the connection settings. The reply is only checked and logged at
        /// debug level, and nothing is returned to the caller.
        /// </summary>
        public static void StartApplication(String application, ExtendedServiceSettings settings)
        {
            // For example, "mule01/orders-app" gives "orders-app" here and "mule01" in
            // getMuleInstanceFromApplication.
            String applicationName = getApplicatioName(application);
            if (!isSafeArgument(applicationName))
            {
                log.Error("StartApplication(), invalid application name");
                return;
            }
            // Passes the full argument, not applicationName, because the server part comes from
            // the text before the slash.
            MuleObject mule = getMuleInstanceFromApplication(application, settings);
            String result = executeCommandSsh(String.Format("mule app -a {0} start", applicationName), mule);


            var RegExOptions = RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            // The phrases must appear in the reply as written, compared without regard to case;
            // the "." in each phrase matches any character.
            pattern.Append("Action start successfully run. ");
            pattern.Append("Application intialized: ");

            pattern.Append("(true|false)");      //application enable 
            pattern.Append(", stopped: ");
            pattern.Append("(true|false)");      //application enable


            MatchCollection matchCollection = Regex.Matches(result, pattern.ToString(), RegExOptions);
            String initialized;
            String stopped;
            // Each match only produces a debug line. When the reply does not contain the phrase,
            // nothing is logged at all.
            foreach (Match match in matchCollection)
            {
                try
                {
                    initialized = match.Groups[1].Value;
                    stopped = match.Groups[2].Value;
                    log.Debug(String.Format("Application init: {0}, status {1}", initialized, stopped));
                }
                catch (Exception e)
                {
                    log.Error("StartApplication(), " + e.Message);
                }
            }
        }

        /// <summary>
        /// Mirror of StartApplication that sends "stop" and expects "Action stop" in the reply.
        /// </summary>
        public static void StopApplication(String application, ExtendedServiceSettings settings)
        {
            String applicationName = getApplicatioName(application);
            if (!isSafeArgument(applicationName))
            {
                log.Error("StopApplication(), invalid application name");
                return;
            }
            MuleObject mule = getMuleInstanceFromApplication(application, settings);
            String result = executeCommandSsh(String.Format("mule app -a {0} stop", applicationName), mule);

            var RegExOptions = RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("Action stop successfully run. ");
            pattern.Append("Application intialized: ");

            pattern.Append("(true|false)");      //application enable 
            pattern.Append(", stopped: ");
            pattern.Append("(true|false)");      //application enable


            MatchCollection matchCollection = Regex.Matches(result, pattern.ToString(), RegExOptions);
            String initialized;
            String stopped;
            foreach (Match match in matchCollection)
            {
                try
                {
                    initialized = match.Groups[1].Value;
                    stopped = match.Groups[2].Value;
                    log.Debug(String.Format("Application init: {0}, status {1}", initialized, stopped));
                }
                catch (Exception e)
                {
                    log.Error("StopApplication(), " + e.Message);
                }
            }

        }



        /// <summary>
        /// Both the application part and the endpoint name must pass isSafeArgument before the
        /// command "mule endpoint -a app -e endpoint connect" is built.
        /// </summary>
        public static void ConnectEndPoint(String application, String endPoint, ExtendedServiceSettings settings)
        {
            String applicationName = getApplicatioName(application);
            if (!isSafeArgument(applicationName) || !isSafeArgument(endPoint))
            {
                log.Error("ConnectEndPoint(), invalid application or endpoint name");
                return;
            }
            MuleObject mule = getMuleInstanceFromApplication(application, settings);
            String result = executeCommandSsh(String.Format("mule endpoint -a {0} -e {1} connect", applicationName, endPoint), mule);

            var RegExOptions = RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("Action connect successfully run. ");
            pattern.Append("Endpoint connected: ");
            pattern.Append("(true|false)");      //connected 

            MatchCollection matchCollection = Regex.Matches(result, pattern.ToString(), RegExOptions);
            String connected;
            foreach (Match match in matchCollection)
            {
                try
                {
                    connected = match.Groups[1].Value;
                    log.Debug("ConnectEndPoint(), endPoint connected: " + connected);
                }
                catch (Exception e)
                {
                    log.Error("ConnectEndPoint(), " + e.Message);
                }
            }
        }


        /// <summary>
        /// Mirror of ConnectEndPoint with "disconnect". The reply is still expected to read
        /// "Endpoint connected:", followed by the endpoint's resulting state.
        /// </summary>
        public static void DisconnectEndPoint(String application, String endPoint, ExtendedServiceSettings settings)
        {
            String applicationName = getApplicatioName(application);
            if (!isSafeArgument(applicationName) || !isSafeArgument(endPoint))
            {
                log.Error("DisconnectEndPoint(), invalid application or endpoint name");
                return;
            }
            MuleObject mule = getMuleInstanceFromApplication(application, settings);
            String result = executeCommandSsh(String.Format("mule endpoint -a {0} -e {1} disconnect", applicationName, endPoint), mule);

            var RegExOptions = RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("Action disconnect successfully run. ");
            pattern.Append("Endpoint connected: ");
            pattern.Append("(true|false)");      //disconnected 


            MatchCollection matchCollection = Regex.Matches(result, pattern.ToString(), RegExOptions);
            String connected;
            foreach (Match match in matchCollection)
            {
                try
                {
                    connected = match.Groups[1].Value;
                    log.Debug("ConnectEndPoint(), endPoint disconnected: " + connected);
                }
                catch (Exception e)
                {
                    log.Error("DisconnectEndPoint(), " + e.Message);
                }
            }

        }


        /// <summary>
        /// Sends "mule connector -a app -c connector start" and expects the started and disposed
        /// flags back in the reply.
        /// </summary>
        public static void StartConnector(String application, String connector, ExtendedServiceSettings settings)
        {
            String applicationName = getApplicatioName(application);
            if (!isSafeArgument(applicationName) || !isSafeArgument(connector))
            {
                log.Error("StartConnector(), invalid application or connector name");
                return;
            }
            MuleObject mule = getMuleInstanceFromApplication(application, settings);
            String result = executeCommandSsh(String.Format("mule connector -a {0} -c {1} start", applicationName, connector), mule);

            var RegExOptions = RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("Action start successfully run. ");
            pattern.Append("Connector started: ");
            pattern.Append("(true|false)");      //connected 


            pattern.Append(", disposed: ");
            pattern.Append("(true|false)");      //disconnected


            MatchCollection matchCollection = Regex.Matches(result, pattern.ToString(), RegExOptions);
            String connected,
                   disposed;
            foreach (Match match in matchCollection)
            {
                try
                {
                    connected = match.Groups[1].Value;
                    disposed = match.Groups[2].Value;
                    log.Debug(String.Format("StartConnector(), connector started: {0}, disposed: {1}", connected, disposed));
                }
                catch (Exception e)
                {
                    log.Error("StartConnector(), " + e.Message);
                }
            }

        }

        /// <summary>
        /// Mirror of StartConnector that sends "stop"; the reply is matched against the same
        /// started and disposed wording.
        /// </summary>
        public static void StopConnector(String application, String connector, ExtendedServiceSettings settings)
        {
            String applicationName = getApplicatioName(application);
            if (!isSafeArgument(applicationName) || !isSafeArgument(connector))
            {
                log.Error("StopConnector(), invalid application or connector name");
                return;
            }
            MuleObject mule = getMuleInstanceFromApplication(application, settings);
            String result = executeCommandSsh(String.Format("mule connector -a {0} -c {1} stop", applicationName, connector), mule);

            var RegExOptions = RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("Action stop successfully run. ");
            pattern.Append("Connector started: ");
            pattern.Append("(true|false)");      //connected 


            pattern.Append(", disposed: ");
            pattern.Append("(true|false)");      //disconnected


            MatchCollection matchCollection = Regex.Matches(result, pattern.ToString(), RegExOptions);
            String connected,
                   disposed;
            foreach (Match match in matchCollection)
            {
                try
                {
                    connected = match.Groups[1].Value;
                    disposed = match.Groups[2].Value;
                    log.Debug(String.Format("StopConnector(), connector started: {0}, disposed: {1}", connected, disposed));
                }
                catch (Exception e)
                {
                    log.Error("StopConnector(), " + e.Message);
                }
            }
        }


        /// <summary>
        /// Takes a bare server name, used directly for the settings lookup with no "/" split.
        /// Success is judged only by the phrase being present anywhere in the reply.
        /// </summary>
        public static void RestartServer(String server, ExtendedServiceSettings settings)
        {
            MuleObject mule = getMuleInstance(server, settings);
            String result = executeCommandSsh("mule broker restart", mule);

            var RegExOptions = RegexOptions.IgnoreCase;

            StringBuilder pattern = new StringBuilder();

            pattern.Append("Action restart successfully run.");
            
            if (Regex.IsMatch(result, pattern.ToString(), RegExOptions))
            {
                log.Info(String.Format("Mule Server {0} restarted", server));
            }else {
                // Logs the whole reply so the output of a failed restart can be seen.
                log.Error(String.Format("Problem when restarting Mule Server {0}, Result: {1}", server, result));
            }

        }




        /// <summary>
        /// Opens, uses and closes a connection for a single command, using the credentials of the
        /// given MuleObject. Connection errors are not caught here and reach the public caller.
        /// </summary>
        private static String executeCommandSsh( String command, MuleObject mule)
        {
            
            String result = null;

            //Prepare


            String address = mule.Address;
            Int32 port = mule.Port;
            String user = mule.User;
            String password = mule.Password;
            // Fixed at 60 seconds for these one-shot connections; ConnectionTimeout only applies
            // to Init.
            Int32 timeout = 60;


            var authenticationMethod = new AuthenticationMethod[] { new PasswordAuthenticationMethod(user, password) };

            var connectionInfo = new ConnectionInfo(address, port, user, authenticationMethod);
            connectionInfo.Timeout = new TimeSpan(0, 0, 0, timeout);
            SshClient sshClient = new SshClient(connectionInfo);
            sshClient.Connect();
            
            //Execute
            Dictionary<TerminalModes, uint> modes = new Dictionary<TerminalModes, uint>();
            modes.Add(TerminalModes.TTY_OP_OSPEED, 129);
            modes.Add(TerminalModes.TTY_OP_ISPEED, 128);

            // The using block closes the shell stream before the client is disconnected.
            using ( ShellStream shellStream = sshClient.CreateShellStream("terminalName", 256, 256, 512, 512, 1024, modes))

            {
                // Waits for the first prompt before writing, so the later Expect returns the
                // command's reply instead of the login banner.
                shellStream.Expect(new Regex(@"([$%])")); ; 

                shellStream.WriteLine(command);
                // Returns the text up to and including the next $ or % character.
                result = shellStream.Expect(new Regex(@"([$%])"));
                log.Debug( String.Format("executeCommandSsh, {0}", result));
            }

            //Clean up
            sshClient.Disconnect();

           

            return result;
        }


        /// <summary>
        /// Null counts as safe, and so does the empty string, because "*" allows zero characters.
        /// Anything else must consist only of letters, digits, "-", "_", ".", "/" and ":"; a space
        /// or ";" fails, so such text never reaches the shell.
        /// </summary>
        private static Boolean isSafeArgument(String value)
        {
            return value == null || Regex.IsMatch(value, @"^[-_./:A-Za-z0-9]*$");
        }


        /// <summary>
        /// Returns the text after the first "/", trimmed; with no slash the input comes back
        /// unchanged, and null stays null. For "a/b/c" the result is "b/c".
        /// </summary>
        private  static String getApplicatioName(String application)
        {
            String applicationName = application;
            if (application != null)
            {
                int index = application.IndexOf("/");
                if (index != -1)
                {
                    applicationName = application.Substring(index + 1).Trim();
                }
            }
            return applicationName;
        }

        /// <summary>
        /// Returns the text before the first "/", trimmed; with no slash the whole input is used as
        /// the server name.
        /// </summary>
        private static String getMuleServerName(String application)
        {
            String muleServerName = application;

            if (application != null)
            {
                int index = application.IndexOf("/");
                if (index != -1)
                {
                    muleServerName = application.Substring(0, index).Trim();

                }
            }
            return muleServerName;
        }

        /// <summary>
        /// Combines getMuleServerName and getMuleInstance, so "mule01/orders-app" selects the entry
        /// named "mule01".
        /// </summary>
        private static MuleObject getMuleInstanceFromApplication(String application, ExtendedServiceSettings settings)
        {
            String muleServerName = getMuleServerName(application);
            MuleObject mule = getMuleInstance(muleServerName, settings);
            return mule;
        }

        /// <summary>
        /// List.Find returns the first MuleObject whose Name equals serverName exactly
        /// (case-sensitive), or null when none does.
        /// </summary>
        private static MuleObject getMuleInstance(String serverName, ExtendedServiceSettings settings)
        {
            MuleObject mule = settings.Mules.Find(n => n.Name == serverName);
            return mule;
        }
    }
}
