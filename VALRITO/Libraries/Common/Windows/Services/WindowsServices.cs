// Stands in for the maker's Windows service library, which drives the Service Control Manager
// of a Windows server (Mono's ServiceController throws NotImplementedException). The services of
// a server are the file Services.json in the folder named by the app setting "WindowsHostFolder"
// (else "WindowsHost" beside the program): a list of WindowsServiceDetails. Start, Stop and
// ChangeStartupType change that file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VALRITO.Models.Generic.Windows.Services;

namespace VALRITO.Libraries.Common.Windows.Services
{
    /// <summary>Lists, starts, stops and configures the Windows services of a machine.</summary>
    public static class WindowsServices
    {
        /// <summary>
        /// Serializes every read and every read-modify-write of Services.json within this process;
        /// Change takes it and then calls GetAll, which takes it again on the same thread, which a
        /// C# lock allows.
        /// </summary>
        private static readonly object _lock = new object();

        private static string ServicesFile
        {
            get
            {
                // The path is rebuilt on each access, so a changed setting takes effect on the
                // next call; an absolute folder in the setting replaces the base directory,
                // because Path.Combine keeps the later rooted path.
                var folder = ConfigurationManager.AppSettings["WindowsHostFolder"];
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "WindowsHost" : folder, "Services.json");
            }
        }

        public static List<WindowsServiceDetails> GetAll(string machineName)
        {
            lock (_lock)
            {
                // A missing file, or one holding the JSON literal null, gives an empty list; each
                // call reads the file afresh, so editing the returned objects changes nothing on
                // disk.
                return File.Exists(ServicesFile)
                    ? JsonConvert.DeserializeObject<List<WindowsServiceDetails>>(File.ReadAllText(ServicesFile)) ?? new List<WindowsServiceDetails>()
                    : new List<WindowsServiceDetails>();
            }
        }

        public static bool Start(string serviceName, string machineName, TimeSpan timeout = default(TimeSpan))
        {
            return Change(serviceName, machineName, service =>
            {
                // Throwing here, inside Change, happens before the file is written, so a disabled
                // service leaves Services.json untouched and the caller gets the exception, not
                // false.
                if (service.StartupType == WindowsServiceStartupType.Disabled)
                {
                    throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}': the service is disabled.", serviceName, machineName));
                }
                service.Status = WindowsServiceStatus.Running;
            }).Status == WindowsServiceStatus.Running;
        }

        public static bool Stop(string serviceName, string machineName, TimeSpan timeout = default(TimeSpan))
        {
            // The stopped status is written whatever the service's startup type or current status.
            return Change(serviceName, machineName, service => service.Status = WindowsServiceStatus.Stopped).Status == WindowsServiceStatus.Stopped;
        }

        public static bool ChangeStartupType(string serviceName, string machineName, WindowsServiceStartupType startupType)
        {
            return Change(serviceName, machineName, service => service.StartupType = startupType).StartupType == startupType;
        }

        /// <summary>The services that need this one, each with the ones that need it in turn.</summary>
        public static List<WindowsServiceDependency> GetDependentServices(string serviceName, string machineName)
        {
            var services = GetAll(machineName);
            // Dependents are the services whose DependsOn list names this one, compared without
            // case.
            return Tree(serviceName, services, s => services.Where(o => o.DependsOn != null && o.DependsOn.Contains(s.ServiceName, StringComparer.OrdinalIgnoreCase)), new HashSet<string>());
        }

        /// <summary>The services this one needs, each with the ones they need in turn.</summary>
        public static List<WindowsServiceDependency> GetServicesDependedOn(string serviceName, string machineName)
        {
            var services = GetAll(machineName);
            // The other direction: the services named in this one's own DependsOn list.
            return Tree(serviceName, services, s => services.Where(o => s.DependsOn != null && s.DependsOn.Contains(o.ServiceName, StringComparer.OrdinalIgnoreCase)), new HashSet<string>());
        }

        /// <summary>
        /// The seen set is shared by all branches, so a service reached twice is listed both times
        /// but expanded once: if A needs B and C, and both need D, D appears under B with its
        /// children and under C with an empty list. The set also ends cycles.
        /// </summary>
        private static List<WindowsServiceDependency> Tree(string serviceName, List<WindowsServiceDetails> services, Func<WindowsServiceDetails, IEnumerable<WindowsServiceDetails>> next, HashSet<string> seen)
        {
            // When several entries share a name, only the first is used.
            var service = services.FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            if (service == null || !seen.Add(service.ServiceName))
            {
                return new List<WindowsServiceDependency>();
            }
            return next(service).Select(s => new WindowsServiceDependency
            {
                ServiceName = s.ServiceName,
                DisplayName = s.DisplayName,
                Status = s.Status,
                WindowsServiceDependencies = Tree(s.ServiceName, services, next, seen)
            }).ToList();
        }

        private static WindowsServiceDetails Change(string serviceName, string machineName, Action<WindowsServiceDetails> change)
        {
            lock (_lock)
            {
                var services = GetAll(machineName);
                var service = services.FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
                if (service == null)
                {
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '{1}'.", serviceName, machineName));
                }
                // The lambda changes the instance held in the list, so serializing the whole list
                // below saves it.
                change(service);
                // The whole list is rewritten, indented, each time one service changes.
                File.WriteAllText(ServicesFile, JsonConvert.SerializeObject(services, Formatting.Indented));
                return service;
            }
        }
    }
}
