using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using CYNOVIK.Libraries.Model.Utils;


namespace CYNOVIK.Libraries.Utils
{
    /// <summary>
    /// Class that allows for control of Windows Service on the Machine using SC.EXE
    /// </summary>
    public static class WindowsServiceAdministration
    {
        public enum StartType
        {
            /// <summary>
            /// A device driver that is started by the system loader. This value is valid only for driver services.
            /// “BOOT” is not a valid start type for Windows 7, Windows Server 2008 R2, Windows Vista, and Windows Server 2008.
            /// </summary>
            boot,
            /// <summary>
            /// A device driver started during kernel initialization. This value is valid only for driver services.
            /// “SYSTEM” is not a valid start type for Windows 7, Windows Server 2008 R2, Windows Vista, and Windows Server 2008.
            /// </summary>
            system,
            /// <summary>
            /// A service to be started automatically by the Service Control Manager during system startup.
            /// </summary>
            auto,
            /// <summary>
            /// A service to be started by the Service Control Manager when a process calls the StartService method.
            /// </summary>
            demand,
            /// <summary>
            /// A service that cannot be started.
            /// Attempts to start the service result in the error code ERROR_SERVICE_DISABLED.
            /// </summary>
            disabled,
            /// <summary>
            /// Starts automatically with a delay
            /// </summary>
            delayed_auto
        }

        /// <summary>
        /// Installs/creates a file as a service on the Machine
        /// </summary>
        /// <param name="serviceName">Name of the Service</param>
        /// <param name="binPath">Executable that the service will run</param>
        /// <param name="startType">Startup Type of the service on the machine</param>
        /// <param name="username">user account when the service runs</param>
        /// <param name="password">password for the username</param>
        /// <param name="serverName">Name of the server that the service will be installed on</param>
        /// <param name="output">Returns the output from the SC.exe command line</param>
        /// <returns>True when the service has been successfully installed</returns>
        public static bool InstallService(string serviceName, string binPath, StartType startType, string username, string password,
                                          string serverName, out string output)
        {
            var start = GetStartTypeString(startType);

            // sc.exe parses "name= value" pairs only when the equals sign is followed by a space,
            // so the space after "displayname=", "binpath=", "start=", "obj=" and "password=" must
            // stay. Each value is wrapped in double quotes so paths and names containing spaces
            // are passed as one token.
            var argument = (string.IsNullOrEmpty(serverName) ? "" : "\\\\" + serverName + " ") + "create \"" + serviceName + "\" displayname= \"" + serviceName + "\" binpath= \"" + binPath + "\" start= \"" + start + "\" obj= \"" + username + "\" password= \"" + password + "\"";
            // Same command as the one executed, but with the password masked, so that the text
            // returned in output can be logged or shown without exposing the credential.
            var argumentSafe = (string.IsNullOrEmpty(serverName) ? "" : "\\\\" + serverName + " ") + "create \"" + serviceName + "\" displayname= \"" + serviceName + "\" binpath= \"" + binPath + "\" start= \"" + start + "\" obj= \"" + username + "\" password= \"*****\"";

            return ExecuteServiceControlCommand(out output, argument, argumentSafe);
        }

        
        /// <summary>
        /// Converts the Enum Start Type to an actual string to be used application
        /// </summary>
        /// <param name="startType">Start Type Enumeration</param>
        /// <returns>String representation of the Start Type Enum</returns>
        private static string GetStartTypeString(StartType startType)
        {
            string start;
            if (startType == StartType.delayed_auto)
            {
                // sc expects a hyphen here, which cannot appear in an enum member name, so this
                // one value is mapped by hand.
                start = "delayed-auto";
            }
            else
            {
                // Every other member name is passed to sc as is, so the enum member names must
                // stay lowercase and match sc's start= keywords exactly. For example
                // StartType.auto becomes "auto".
                start = Enum.GetName(typeof(StartType), startType);
            }
            return start;
        }

        /// <summary>
        /// Changes the Description of the Service on the Machine
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <param name="description">Description to set for the service</param>
        /// <param name="serverName">Name of the Server</param>
        public  static void ChangeDescription(string serviceName, string description, string serverName = "")
        {
            // The existence check enumerates every service on the target machine through
            // ServiceController before sc is run.
            if (!ServiceExists(serviceName, serverName))
            {
                throw new InvalidOperationException("Cannot update a service that does not exist. Name: " + serviceName + " on Server: " + serverName);
            }
            // With an empty serverName the server prefix is left out, so sc targets the local machine.
            var argument = (string.IsNullOrEmpty(serverName) ? "" : "\\\\" + serverName + " ") + "description \"" + serviceName + "\" \"" + description + "\"";

            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "sc",
                Arguments = argument,
            };

            // The process is started without waiting or checking its output, so this method
            // returns before sc finishes and gives no indication of success or failure.
            var process = System.Diagnostics.Process.Start(info);
        }
        /// <summary>
        /// Uninstalls a service on a machine via its name
        /// </summary>
        /// <param name="serviceName">Name of the Service</param>
        /// <param name="serverName">Name of the machine that the service resides</param>
        public  static void UninstallService(string serviceName, string serverName = "")
        {
            if (!ServiceExists(serviceName, serverName))
            {
                throw new InvalidOperationException("Cannot uninstall a service that does not exist. Name: " + serviceName + " on Server: " + serverName);
            }
            var argument = (string.IsNullOrEmpty(serverName) ? "" : "\\\\" + serverName + " ") + "delete \"" + serviceName + "\"";
            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "sc",
                Arguments = argument,
            };

            // As with ChangeDescription, the delete is fired and not awaited, so the service may
            // still be listed as existing right after this call returns.
            var process = System.Diagnostics.Process.Start(info);
        }

        /// <summary>
        /// Changes the Executable path for a given service.
        /// </summary>
        /// <param name="serviceName">Name of the service to change</param>
        /// <param name="binPath">binary path to the service on the machine it resides</param>
        /// <param name="serverName">Name of the Server</param>
        /// <param name="output">Returns the output from the SC.exe command line</param>
        /// <returns>True if the Service Path for the Serivce changed.</returns>
        public static bool ChangePathForService(string serviceName, string binPath, string serverName, out string output)
        {
            if (!ServiceExists(serviceName, serverName))
            {
                throw new InvalidOperationException("Cannot change path for a service that does not exist. Name: " + serviceName + " on Server: " + serverName);
            }
            // The display name is reset to the service name on every path change, so any custom
            // display name is overwritten.
            var argument = (string.IsNullOrEmpty(serverName) ? "" : "\\\\" + serverName + " ") + "config \"" + serviceName + "\" displayname= \"" + serviceName + "\" binpath= \"" + binPath + "\"";

            // The same string is passed as the safe argument because this command carries no
            // password.
            return ExecuteServiceControlCommand(out output, argument, argument);
        }

        /// <summary>
        /// Changes the Start Type of the service on the machine
        /// </summary>
        /// <param name="serviceName">Name of the service to change</param>
        /// <param name="startType">Start type to change the service to</param>
        /// <param name="serverName">Name of the Server</param>
        /// <param name="output">Returns the output from the SC.exe command line</param>
        /// <returns>True if the service start type changed.</returns>
        public static bool ChangeStartTypeForService(string serviceName, StartType startType, string serverName, out string output)
        {
            if (!ServiceExists(serviceName, serverName))
            {
                throw new InvalidOperationException("Cannot change path for a service that does not exist. Name: " + serviceName + " on Server: " + serverName);
            }
            var start = GetStartTypeString(startType);
            // As with ChangePathForService, the display name is rewritten to equal the service
            // name.
            var argument = (string.IsNullOrEmpty(serverName) ? "" : "\\\\" + serverName + " ") + "config \"" + serviceName + "\" displayname= \"" + serviceName + "\" start= \"" + start + "\"";

            return ExecuteServiceControlCommand(out output, argument, argument);
        }

        /// <summary>
        /// Method to run when jobs or tasks occur against a windows serivces
        /// </summary>
        /// <param name="output">Returns the output from the SC.exe command line</param>
        /// <param name="arguments">Value to use to execute comamnd</param>
        /// <param name="argumentsSafe">Value to use to execute command which hides any sensitive information i.e. a password</param>
        /// <returns>True or False based on the result of the execution</returns>
        private static bool ExecuteServiceControlCommand(out string output, string arguments, string argumentsSafe)
        {
            var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "sc";
            process.StartInfo.Arguments = arguments;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            // UseShellExecute must be false for RedirectStandardOutput and RedirectStandardError
            // to be allowed.
            process.StartInfo.UseShellExecute = false;

            process.Start();

            // The output starts with the masked command line, so callers see which sc invocation
            // produced the text that follows.
            output = "sc " + argumentsSafe + Environment.NewLine;
            // Standard error is read in the background while standard output is drained, and both
            // are read before WaitForExit, so the child is not left blocked on a full redirected
            // pipe while this method waits on it; the error text follows the output text.
            var errorText = process.StandardError.ReadToEndAsync();
            while (!process.StandardOutput.EndOfStream)
            {
                output += process.StandardOutput.ReadLine();
                output += Environment.NewLine;
            }

            output += errorText.Result;

            process.WaitForExit();

            // Success is judged only by the literal word "SUCCESS" appearing anywhere in the
            // combined standard output and error text, not by the process exit code.
            return output.Contains("SUCCESS");
        }


        /// <summary>
        /// Gets a service from the machine
        /// </summary>
        /// <param name="serviceName">Service name to get</param>
        /// <param name="machine">Machine to get the service from (default is <code>""</code>)</param>
        /// <returns>The <see cref="ServiceController"/> instace or <code>null</code> if no service exists</returns>
        public static ServiceController GetService(string serviceName, string machine = "")
        {
            //Get existing services
            ServiceController[] controllers = GetServices(machine);
            //Find service
            return controllers.FirstOrDefault(sc => sc.ServiceName == serviceName);
        }

        /// <summary>
        /// Checks if the service is already installed on the machine
        /// </summary>
        /// <param name="name">Service Name</param>
        /// <returns>True if the service is installed</returns>
        public static bool ServiceExists(string name, string machine = "")
        {
            //Get the services
            ServiceController[] services = GetServices(machine);
            //Check if we have it
            return services.Any(sc => sc.ServiceName == name);
        }
        /// <summary>
        /// Gets the services for the machine
        /// </summary>
        /// <param name="machine">Machine to get the services for</param>
        /// <returns>The <see cref="ServiceController"/> instance for the machine</returns>
        private static ServiceController[] GetServices(string machine)
        {
            ServiceController[] services;
            // An empty or null machine name selects the local overload;
            // ServiceController.GetServices does not take an empty machine name.
            if (string.IsNullOrEmpty(machine))
            {
                services = ServiceController.GetServices();
            }
            else
            {
                services = ServiceController.GetServices(machine);

            }
            return services;
        }

        /// <summary>
        /// Finds the Status of a Service
        /// </summary>
        /// <param name="serviceName">Service Name</param>
        /// <param name="machine">Machine the Service is Running On</param>
        /// <returns>Status of the Service</returns>
        public static ServiceControllerStatus GetServiceStatus(string serviceName, string machine = "")
        {
            // ServiceController rejects an empty machine name, so the local constructor is used
            // when none is given.
            if (string.IsNullOrEmpty(machine))
            {
                using (var serviceController = new ServiceController(serviceName))
                    return serviceController.Status;
            }

            using (var serviceController = new ServiceController(serviceName, machine))
                return serviceController.Status;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted WQL string literal
        /// </summary>
        /// <param name="value">Value to escape</param>
        /// <returns>The escaped value</returns>
        private static string EscapeWqlValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled first and quotes escaped second; reversing the order would
            // double the backslash added in front of each quote. For example O'Neil\x becomes
            // O\'Neil\\x.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Returns the named Win32_Service property as a string for the first matching service, or
        /// an empty string when the property is null or no service matches. The default "."
        /// addresses the local machine through WMI.
        /// </summary>
        public static string GetServiceProperty(string property, string serviceName, string machine = ".")
        {
            var scope = new ManagementScope(@"\\" + machine + @"\root\cimv2");
            scope.Connect();

            var query = new ObjectQuery("Select * from Win32_Service WHERE name = '" + EscapeWqlValue(serviceName) + "'");
            var searcher = new ManagementObjectSearcher(scope, query);
            var collection = searcher.Get();

            foreach (ManagementObject wmiService in collection)
            {
                // Only the first match is read because service names are unique in Win32_Service.
                return wmiService[property] == null ? "" : wmiService[property].ToString();
            }
            return "";
        }

        /// <summary>
        /// Lists every service on the machine through WMI, with a null description, start mode or
        /// account turned into an empty string.
        /// </summary>
        public static List<ServiceInformation> GetAllServicesInformation(string machineName = ".")
        {
            List<ServiceInformation> services = new List<ServiceInformation>();

            var scope = new ManagementScope(@"\\" + machineName + @"\root\cimv2");
            scope.Connect();

            var query = new ObjectQuery("Select * from Win32_Service");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                ManagementObjectCollection collection = searcher.Get();

                foreach (ManagementObject wmiService in collection)
                {
                    var serviceInformation = new ServiceInformation
                                                 {
                                                     Name = wmiService["Name"].ToString(),
                                                     Description =
                                                         wmiService["Description"] == null
                                                             ? ""
                                                             : wmiService["Description"].ToString(),
                                                     StartMode =
                                                         wmiService["StartMode"] == null
                                                             ? ""
                                                             : wmiService["StartMode"].ToString(),
                                                     StartName = wmiService["StartName"] == null
                                                                     ? ""
                                                                     : wmiService["StartName"].ToString()
                                                 };
                    services.Add(serviceInformation);
                }
            }

            return services;
            
        }

        /// <summary>
        /// Unlike GetServiceProperty, a missing service raises an exception here instead of
        /// returning an empty value.
        /// </summary>
        public static ServiceInformation GetServiceInformation(string serviceName, string machineName)
        {
            var scope = new ManagementScope(@"\\" + machineName + @"\root\cimv2");
            scope.Connect();

            var query = new ObjectQuery("Select * from Win32_Service WHERE name = '" + EscapeWqlValue(serviceName) + "'");

            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                var collection = searcher.Get();

                foreach (ManagementObject wmiService in collection)
                {
                    var serviceInformation = new ServiceInformation
                    {
                        Name = wmiService["Name"].ToString(),
                        Description =
                            wmiService["Description"] == null
                                ? ""
                                : wmiService["Description"].ToString(),
                        StartMode =
                            wmiService["StartMode"] == null
                                ? ""
                                : wmiService["StartMode"].ToString(),
                        StartName = wmiService["StartName"] == null
                                        ? ""
                                        : wmiService["StartName"].ToString()
                    };
                    return serviceInformation;
                }
            }

            throw new Exception("Service Name '"+ serviceName +"' not found.");

        }


        /// <summary>
        /// Returns all the services that are running on the local machine
        /// </summary>
        /// <returns>List of services running on the local machine</returns>
        public static List<string> GetAllServices()
        {
            var services = System.ServiceProcess.ServiceController.GetServices();

            // Only names are returned, so the controllers from GetServices are not handed out to
            // the caller.
            return services.Select(sc => sc.ServiceName).ToList();
        }

        /// <summary>
        /// Unlike the parameterless overload, this returns the controllers themselves, and the
        /// caller owns and should dispose them.
        /// </summary>
        public static List<ServiceController> GetAllServices(string machineName)
        {
            return ServiceController.GetServices(machineName).ToList();
        }

        /// <summary>
        /// Attempts to Start a Windows Service
        /// </summary>
        /// <param name="serviceName">Name of the Service</param>
        /// <param name="server">Server which the service resides</param>
        /// <returns>True or False if the service starts</returns>
        public static bool StartService(string serviceName, string server = "")
        {
            // An empty server is mapped to ".", the local machine, because the two-argument
            // ServiceController constructor rejects an empty name.
            server = String.IsNullOrEmpty(server) ? "." : server;

            using (var service = new ServiceController(serviceName, server))
            {
                // Only a stopped service is started; any other state, including StartPending or
                // Paused, returns false without acting.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                    // The wait ends after one minute: a service that does not reach Running, such
                    // as one that stops again while starting, throws a TimeoutException.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    return service.Status == ServiceControllerStatus.Running;
                }
                return false;
            }
        }

        public static bool PauseService(string name, string machine = "")
        {
            machine = String.IsNullOrEmpty(machine) ? "." : machine;
            using (var service = new ServiceController(name, machine))
            {
                // Pause is sent only when the service is running and accepts pause and continue;
                // otherwise false is returned.
                if (service.Status == ServiceControllerStatus.Running && service.CanPauseAndContinue)
                {
                    service.Pause();
                    // The wait has no timeout and blocks until the Paused state is reached.
                    service.WaitForStatus(ServiceControllerStatus.Paused);
                    return service.Status == ServiceControllerStatus.Paused;
                }
                return false;
            }
        }
        public static bool ContinueService(string name, string machine = "")
        {
            machine = String.IsNullOrEmpty(machine) ? "." : machine;
            using (var service = new ServiceController(name, machine))
            {
                if (service.Status == ServiceControllerStatus.Paused && service.CanPauseAndContinue)
                {
                    service.Continue();
                    // The wait has no timeout and blocks until the service is running again.
                    service.WaitForStatus(ServiceControllerStatus.Running);
                    return service.Status == ServiceControllerStatus.Running;
                }
                return false;
            }
        }
        /// <summary>
        /// Attempts to stop a service that is running
        /// </summary>
        /// <param name="serviceName">Service Name</param>
        /// <param name="server">Server which the service resides on</param>
        /// <returns>True or False if the service was stopped or not</returns>
        public static bool StopService(string serviceName, string server = "")
        {
            server = String.IsNullOrEmpty(server) ? "." : server;
            using (var service = new ServiceController(serviceName, server))
            {
                // CanStop is false for a service that is already stopped, so this returns false in
                // that case rather than true.
                if (service.CanStop)
                {
                    service.Stop();
                    // The wait has no timeout and blocks until the Stopped state is reached.
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                    return service.Status == ServiceControllerStatus.Stopped;
                }
                return false;
            }

        }
    }
}
