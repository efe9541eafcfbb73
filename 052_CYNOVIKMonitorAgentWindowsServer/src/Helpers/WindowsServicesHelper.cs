/*
 * Turns the Windows services of a monitored server into status resources and carries out start,
 * stop, restart and startup-type actions on them. Every action first finds the service in
 * windowsServer.WindowsServices by matching the "DisplayName <ServiceName>" name that
 * FormatResourceName builds, so that list must already be filled. Each action then calls the
 * WindowsServices library with the server address. State-changing actions report through an out
 * Item holding a titled message, while the details and startup-type views return Items whose Data
 * is an anonymous object. The only shared state is the fixed start timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Api.v2;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using VALRITO.Models.Generic.Windows.Services;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.Windows.Services;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers {
    class WindowsServicesHelper {
        /// <summary>
        /// Only ActionTryStart uses this value, for both the call and its timeout message; stop and
        /// restart pass their own literal one-minute value, so changing this affects starting
        /// alone.
        /// </summary>
        static TimeSpan ServiceActionTimeout = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Lists the service actions on offer, each with a fixed GUID and a Name and Method
        /// matching an operation of IActionsWindowsServices. Every action gets the same
        /// defaultFields list object, so changing that list changes the fields of all five.
        /// </summary>
        internal static List<Action> GetActions(List<Field> defaultFields) {
            var actions = new List<Action>();

            actions.Add(new Action() { ActionId = Guid.Parse("9E680A2B-2367-43B3-9BD5-823025B6BE3B"), Name = "WindowsService_Start", DisplayName = "Start", Description = "Send a start command to the Windows Service", Method = "POST", Fields = defaultFields });
            actions.Add(new Action() { ActionId = Guid.Parse("CD096F23-7A6E-4888-A5D8-5710482DDCF4"), Name = "WindowsService_Stop", DisplayName = "Stop", Description = "Send a stop command to the Windows Service", Method = "POST", Fields = defaultFields });
            actions.Add(new Action() { ActionId = Guid.Parse("0887FD4A-8BB8-422B-AF9C-11D04F57C450"), Name = "WindowsService_Restart", DisplayName = "Restart", Description = "Restarts the Windows Service", Method = "POST", Fields = defaultFields });
            actions.Add(new Action() { ActionId = Guid.Parse("9DD9785E-1D57-4573-A8E8-B7537E3D90DA"), Name = "WindowsService_Details", DisplayName = "Details", Description = "Show details for the Windows Service", Method = "GET", Fields = defaultFields });
            actions.Add(new Action() { ActionId = Guid.Parse("230CEFE4-A7DF-44C1-A0C4-C37E7A882FFC"), Name = "WindowsService_StartupType", DisplayName = "Change startup type", Description = "Change the startup type for the Windows Service", Method = "GET", Fields = defaultFields });

            return actions;
        }

        /// <summary>
        /// Loads every service at the given address through the library; the bare rethrow keeps the
        /// original stack trace, so any failure reaches the caller unchanged.
        /// </summary>
        internal static List<WindowsServiceDetails> GetWindowsServices(string address)
        {
            var services = new List<WindowsServiceDetails>();

            try
            {
                services = WindowsServices.GetAll(address);
            }
            catch (Exception)
            {
                throw;
            }

            return services;
        }

        /// <summary>
        /// Builds one Resource per service that passes the options filters, each carrying the
        /// server's ApplicationId, the WindowsService category and a status taken from the run
        /// state.
        /// </summary>
        internal static IList<Resource> ConvertToResources(WindowsServerObject windowsServer)
        {
            // Convert windows services to generic resources
            var resources = new List<Resource>(); 

            foreach (var service in windowsServer.WindowsServices)
            {
                // skip services that is not configured for monitoring
                if (!windowsServer.WindowsServicesOptions.IncludeDisabled && service.StartupType == WindowsServiceStartupType.Disabled)
                    continue;
                if (!windowsServer.WindowsServicesOptions.IncludeManual && service.StartupType == WindowsServiceStartupType.Manual)
                    continue;

                // A service with no startup type is never equal to Disabled or Manual, so it gets
                // past both filters above and is dropped only here.
                if (!service.StartupType.HasValue) {
                    continue;
                }

                // determime the correct state
                var resource = new Resource();
                resource.Name = FormatResourceName(service);
                resource.CategoryId = WindowsServerCategories.WindowsService;
                resource.ApplicationId = windowsServer.ApplicationId;
                resource.StatusCode = ResourceStatusCode.Ok;
                // For example, an Automatic service gives "Startup type: Automatic", a CRLF, then
                // "Description: " and the service description.
                resource.Description = string.Format("Startup type: {0}\r\nDescription: {1}", service.StartupType, service.Description);

                // Running maps to Ok with empty log text. Stopped maps to Error even for a Manual
                // service that the options let through. Any other status maps to Unknown and puts
                // the status into the log text.
                switch (service.Status)
                {
                    case WindowsServiceStatus.Running:
                        resource.StatusCode = ResourceStatusCode.Ok;
                        resource.LogText = "";
                        break;

                    case WindowsServiceStatus.Stopped:
                        resource.StatusCode = ResourceStatusCode.Error;
                        resource.LogText = string.Format("Service is stopped. [{0}]", service.StartupType);
                        break;

                    default:
                        resource.StatusCode = ResourceStatusCode.Unknown;
                        resource.LogText = string.Format("Service is '{0}'. [{1}]", service.Status, service.StartupType);
                        break;
                }

                resources.Add(resource);
            }

            return resources;
        }

        /// <summary>
        /// Starts the matched service and returns true only when the library reports success; item
        /// gets a matching title and message either way. A TimeoutException from the library
        /// becomes a false result whose message shows the timeout in readable form. Other
        /// exceptions propagate, and an unknown resource name throws before item is assigned.
        /// </summary>
        internal static bool ActionTryStart(string resourceName, WindowsServerObject windowsServer, out Item item) {
            var service = windowsServer.WindowsServices.FirstOrDefault(ws => Strings.Compare(FormatResourceName(ws), resourceName));

            if (service != null)
            {
                item = new Item();

                try {
                    // Start the service with a one minute timeout
                    if(WindowsServices.Start(service.ServiceName, windowsServer.Address, ServiceActionTimeout)) {
                    
                        item.Data = new Error {
                            Title = "Service started",
                            Message = string.Format("Service '{0}' on server '{1}' has been started", service.ServiceName, windowsServer.Hostname)
                        };

                        return true;

                    } else {
                        item.Data = new Error {
                            Title = "Service was not started",
                            Message = string.Format("Service '{0}' on server '{1}' could not be started", service.ServiceName, windowsServer.Hostname)
                        };

                        return false;
                    }
                } catch (System.ServiceProcess.TimeoutException)
                {
                    item.Data = new Error {
                            Title = "Service was not started",
                            Message = string.Format("Service '{0}' on server '{1}' was not be started within time of {2}", service.ServiceName, windowsServer.Hostname, ServiceActionTimeout.ToReadableString())
                        };

                    return false;
                }
            }
            else
            {
                throw new Exception(string.Format("Windows Service '{0}' could not be found on server '{1}'", resourceName, windowsServer.Hostname));
            }
        }

        /// <summary>
        /// Uses the same lookup as ActionTryStart but catches nothing, so any exception from the
        /// library, including a timeout, reaches the caller. The result is true only if the library
        /// reports the service stopped.
        /// </summary>
        internal static bool ActionTryStop(string resourceName, WindowsServerObject windowsServer, out Item item) {
            var service = windowsServer.WindowsServices.FirstOrDefault(ws => Strings.Compare( FormatResourceName(ws), resourceName));

            if (service != null) {
                item = new Item();

                // Stop the service and return true, if it was stopped
                if(WindowsServices.Stop(service.ServiceName, windowsServer.Address, TimeSpan.FromMinutes(1))) {

                    item.Data = new Error {
                        Title = "Service stopped",
                        Message = string.Format("Service '{0}' on server '{1}' has been stopped", service.ServiceName, windowsServer.Hostname)
                    };

                    return true;
                } else {

                    item.Data = new Error {
                        Title = "Service not stopped",
                        Message = string.Format("Service '{0}' on server '{1}' could not be stopped", service.ServiceName, windowsServer.Hostname)
                    };

                    return false;
                }
            } else {
                throw new Exception(string.Format("Windows Service '{0}' could not be found on server '{1}'", resourceName, windowsServer.Hostname));
            }
        }

        /// <summary>
        /// Starts the service only after the stop succeeded. item is overwritten at each step, so
        /// it describes the last step reached. For example, if the stop succeeds and the start
        /// fails, the method returns false with "could not be started after it was stopped".
        /// </summary>
        internal static bool ActionTryRestart(string resourceName, WindowsServerObject windowsServer, out Item item) {
            var service = windowsServer.WindowsServices.FirstOrDefault(ws => Strings.Compare(FormatResourceName(ws), resourceName));

            if (service != null) {
                item = new Item();

                // stop the service and if that works start the service
                if(WindowsServices.Stop(service.ServiceName, windowsServer.Address, TimeSpan.FromMinutes(1))) {

                    item.Data = new Error {
                        Title = "Service stopped",
                        Message = string.Format("Service '{0}' on server '{1}' has been stopped", service.ServiceName, windowsServer.Hostname)
                    };

                    if(WindowsServices.Start(service.ServiceName, windowsServer.Address, TimeSpan.FromMinutes(1))) {

                        item.Data = new Error {
                            Title = "Service started",
                            Message = string.Format("Service '{0}' on server '{1}' has been restarted", service.ServiceName, windowsServer.Hostname)
                        };

                        return true;
                    } else {
                        item.Data = new Error {
                            Title = "Service not started",
                            Message = string.Format("Service '{0}' on server '{1}' could not be started after it was stopped", service.ServiceName, windowsServer.Hostname)
                        };

                        return false;
                    }
                } else {

                    item.Data = new Error {
                        Title = "Service not stopped",
                        Message = string.Format("Service '{0}' on server '{1}' could not be stopped", service.ServiceName, windowsServer.Hostname)
                    };

                    return false;
                }
            } else {
                throw new Exception(string.Format("Windows Service '{0}' could not be found on server '{1}'", resourceName, windowsServer.Hostname));
            }
        }

        /// <summary>
        /// Translates the numeric code into a startup type, then asks the library to apply it, and
        /// reports the outcome in item. An invalid code throws after item is created but before any
        /// change is attempted.
        /// </summary>
        internal static bool ActionTryChangeStartupType(string resourceName, WindowsServerObject windowsServer, int startupType, out Item item)
        {
            var service = windowsServer.WindowsServices.FirstOrDefault(ws => Strings.Compare(FormatResourceName(ws), resourceName));

            if (service != null)
            {
                item = new Item();
                WindowsServiceStartupType wsst;

                // Codes 0, 1 and 2 are the StartupTypeValue strings that GetStartupType offers, so
                // a choice from that list maps back here; for example, "2" becomes Manual. -1 is
                // also accepted as Automatic.
                switch (startupType)
                {
                    case -1:
                    case 0:
                        wsst = WindowsServiceStartupType.Automatic;
                        break;

                    case 1:
                        wsst = WindowsServiceStartupType.Disabled;
                        break;

                    case 2:
                        wsst = WindowsServiceStartupType.Manual;
                        break;

                    default:
                        throw new Exception("Invalid startup type!");
                }
                
                // Change startup type
                if (WindowsServices.ChangeStartupType(service.ServiceName, windowsServer.Address, wsst)) {

                    item.Data = new Error {
                            Title = "Service have changed startup",
                            Message = string.Format("Service '{0}' on server '{1}' has now a new startup type", service.ServiceName, windowsServer.Hostname)
                        };

                    return true;

                } else {

                    item.Data = new Error {
                            Title = "Service startup state could not be changed",
                            Message = string.Format("Service startup type for service '{0}' on server '{1}' could not be changed", service.ServiceName, windowsServer.Hostname)
                        };

                    return false;
                }
            }
            else
            {
                throw new Exception(string.Format("Windows Service '{0}' could not be found on server '{1}'", resourceName, windowsServer.Hostname));
            }
        }

        /// <summary>
        /// Returns one Item for the startup-type view, holding the agent name and address, the
        /// service identity, the three choices with the current one marked, and the current start
        /// mode as text.
        /// </summary>
        internal static List<Item> StartupType(string resourceName, WindowsServerObject windowsServer) {
            var service = windowsServer.WindowsServices.FirstOrDefault(ws => Strings.Compare(FormatResourceName(ws), resourceName));

            if (service == null) {
                throw new Exception(string.Format("Windows Service '{0}' could not be found on server '{1}'", resourceName, windowsServer.Hostname));
            }

            // Service.Status here carries the list of startup choices from GetStartupType, not the
            // run state of the service.
            var serviceStartupTypeConfiguration = new {
                Agent = new { Name = windowsServer.Name , ServerName = windowsServer.Address},
                Service = new {ServiceName = service.ServiceName, DisplayName = service.DisplayName, HostName = windowsServer.Hostname, Status = GetStartupType(service)},
                StartMode = GetStartMode(service)
            };

            var items = new List<Item>();

            items.Add(new Item {
                Data = serviceStartupTypeConfiguration
            });

            return items;
        }

        /// <summary>
        /// Returns the choices in the order Automatic, Manual, Disabled, with "selected" on the one
        /// equal to the current type. Delayed start has no entry of its own, so it is covered by
        /// Automatic. StartupType.Value throws InvalidOperationException for a service with no
        /// startup type.
        /// </summary>
        private static List<object> GetStartupType(WindowsServiceDetails serviceInformation) {
            var startupTypes = new List<object>();
            startupTypes.Add(new { StartupName = "Automatic or Automatic (Delayed Start)", StartupTypeValue = "0", Description = "", Selected = serviceInformation.StartupType.Value == WindowsServiceStartupType.Automatic ? "selected" : "" });
            startupTypes.Add(new { StartupName = "Manual", StartupTypeValue = "2", Description = "", Selected = serviceInformation.StartupType.Value == WindowsServiceStartupType.Manual ? "selected" : "" });
            startupTypes.Add(new { StartupName = "Disabled", StartupTypeValue = "1", Description = "", Selected = serviceInformation.StartupType.Value == WindowsServiceStartupType.Disabled ? "selected" : "" });

            return startupTypes;
        }

        /// <summary>
        /// Queries the library for both directions of dependency, then builds one Item with a
        /// status icon and text, the names, two flattened dependency lists and two detail sections,
        /// General and Log On. Each of these queries goes to the server at call time, unlike the
        /// service list, which is read from windowsServer.
        /// </summary>
        internal static List<Item> ActionDetails(string resourceName, WindowsServerObject windowsServer) {
            var service = windowsServer.WindowsServices.FirstOrDefault(ws => Strings.Compare(FormatResourceName(ws), resourceName));

            if (service != null) {
                // Find information on service dependencies
                var servicesDependentOnThis = WindowsServices.GetDependentServices(service.ServiceName, windowsServer.Address);
                var servicesThisDependsOn = WindowsServices.GetServicesDependedOn(service.ServiceName, windowsServer.Address);
                
                var items = new List<Item>();

                // General details
                var generalDetails = new {
                    name = "General",
                    fields = new List<object> {
                        new { Title = "Display Name", Value = service.DisplayName },
                        new { Title = "Service Name", Value = service.ServiceName },
                        new { Title = "Description", Value = service.Description },
                        new { Title = "Host name", Value = windowsServer.Hostname },
                        new { Title = "Path to executable", Value = service.PathToExecutable },
                        new { Title = "Start Mode", Value = GetStartMode(service) }
                    }
                };

                // Log on as details
                var loggonDetails = new {
                    name = "Log On",
                    fields = new List<object> {
                        new { Title = "Log on as", Value = service.AccountName }
                    }
                };
                // The dependency lists start at indent 0, so top-level entries get an empty Indent
                // string.
                var dependentOnService = GetFormattedListofDependencies(servicesDependentOnThis, 0, windowsServer.WindowsServices);
                var dependentOnThese = GetFormattedListofDependencies(servicesThisDependsOn, 0, windowsServer.WindowsServices);

                string iconStatus = GetStatusIcon(service.Status);
                string status = GetStatus(service.Status);

                // Dependencies is filled from GetDependentServices and DependentServices from
                // GetServicesDependedOn; the template side reads these property names as written.
                items.Add(new Item {
                    Data = new {
                        IconStatus = iconStatus,
                        Status = status,
                        ServiceName = service.ServiceName,
                        DisplayName = service.DisplayName,
                        Dependencies = dependentOnService,
                        DependentServices = dependentOnThese,
                        Details = new List<object>{
                            generalDetails, 
                            loggonDetails
                        }
                    }
                });

                return items;
            } else {
                throw new Exception("Service could not be found on the server!");
            }
        }

        /// <summary>
        /// Flattens a dependency tree depth first, placing each entry just before its own children.
        /// Indent is three dashes per level, so depth 0 gives "" and depth 2 gives "------". A null
        /// list yields an empty list.
        /// </summary>
        private static List<object> GetFormattedListofDependencies(List<WindowsServiceDependency> windowsServerDependencies, int indent, List<WindowsServiceDetails> services) {
            if (windowsServerDependencies == null)
                return new List<object>();

            List<object> listOfDependenciesWithIndent = new List<object>();
            foreach (var wsd in windowsServerDependencies) {
                // update with service status
                var slaveService = services.SingleOrDefault(s => Strings.Compare(s.ServiceName, wsd.ServiceName, true));

                if (slaveService != null) {
                    // This assigns to the dependency object from the library's list, so the status
                    // it is given here stays on that object after the call.
                    wsd.Status = slaveService.Status;
                }

                string iconStatus = GetStatusIcon(wsd.Status);
                string status = GetStatus(wsd.Status);

                listOfDependenciesWithIndent.Add(new { IconStatus = iconStatus, Status = status, DisplayName = wsd.DisplayName, ServiceName = wsd.ServiceName, Indent = new String('-', indent*3) });
                // Recursion stops at entries with a null or empty child list; the children are
                // appended right after their parent at the next indent level.
                if (wsd.WindowsServiceDependencies != null && wsd.WindowsServiceDependencies.Count > 0)
                {
                    var tmp = GetFormattedListofDependencies(wsd.WindowsServiceDependencies, indent+1, services);
                    if (tmp.Count > 0)
                    {
                        listOfDependenciesWithIndent.AddRange(tmp);
                    }
                }
            }
            return listOfDependenciesWithIndent;
        }

        /// <summary>
        /// Only Running and Stopped get their own text; null and every other status read as
        /// "Unknown".
        /// </summary>
        private static string GetStatus(WindowsServiceStatus? status) {
            string returnStatus = "";
            if (status == WindowsServiceStatus.Running) {
                returnStatus = "Running";
            } else if (status == WindowsServiceStatus.Stopped) {
                returnStatus = "Stopped";
            } else {
                returnStatus = "Unknown";
            }
            return returnStatus;
        }

        /// <summary>
        /// Returns the icon class string for a status. Running and Stopped get play and stop icons,
        /// and any other status, including null, gets a spinning spinner.
        /// </summary>
        private static string GetStatusIcon(WindowsServiceStatus? status) {
            string status1 = "";
            switch (status) {
                case WindowsServiceStatus.Running:
                    status1 = "fa-play ico-alt-success";
                    break;
                case WindowsServiceStatus.Stopped:
                    status1 = "fa-stop ico-danger";
                    break;

                default:
                    status1 = "fa-spin fa-spinner";
                    break;
            }
            return status1;
        }

        /// <summary>
        /// Automatic becomes "Automatic (Delayed Start)" when DelayedAutoStart is set. A missing
        /// startup type, or a value without a case here, gives lowercase "unknown".
        /// </summary>
        private static string GetStartMode(WindowsServiceDetails serviceInformation) {
            if (serviceInformation.StartupType.HasValue) {
                switch (serviceInformation.StartupType.Value) {
                    case WindowsServiceStartupType.Automatic:
                        if (serviceInformation.DelayedAutoStart)
                            return "Automatic (Delayed Start)";
                        else
                            return "Automatic";

                    case WindowsServiceStartupType.Manual:
                        return "Manual";

                    case WindowsServiceStartupType.Disabled:
                        return "Disabled";
                }
            }

            return "unknown";
        }

        /// <summary>
        /// Every resource name from ConvertToResources and every action lookup goes through this
        /// method, so changing the format changes both sides together. For example, display name
        /// "Print Spooler" with service name "Spooler" gives "Print Spooler &lt;Spooler&gt;".
        /// </summary>
        private static string FormatResourceName(WindowsServiceDetails service) {
            return string.Format("{0} <{1}>", service.DisplayName, service.ServiceName);
        }

        /// <summary>
        /// Takes the first match of an angle-bracketed run in the name and strips the brackets, so
        /// "Print Spooler &lt;Spooler&gt;" gives "Spooler". A name with no match returns an empty
        /// string.
        /// </summary>
        private string ParseWindowsServiceName(string resourceName) {
            const string regexString = "<[a-zA-Z0-9 $-_]{1,}>";
            var regex = new Regex(regexString);
            var match = regex.Match(resourceName);
            if (match.Success)
                return match.Value.Substring(1, match.Value.Length - 2);
            return string.Empty;


        }
    }
}
