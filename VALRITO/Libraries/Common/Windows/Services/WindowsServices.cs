using System;
using System.ServiceProcess;

namespace VALRITO.Libraries.Common.Windows.Services
{
    /// <summary>Starts and stops a Windows service on a machine and waits for it to get there.</summary>
    public static class WindowsServices
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(1);

        public static bool Start(string serviceName, string machineName, TimeSpan timeout = default(TimeSpan))
        {
            return Change(serviceName, machineName, timeout, ServiceControllerStatus.Running, service => service.Start());
        }

        public static bool Stop(string serviceName, string machineName, TimeSpan timeout = default(TimeSpan))
        {
            return Change(serviceName, machineName, timeout, ServiceControllerStatus.Stopped, service => service.Stop());
        }

        private static bool Change(string serviceName, string machineName, TimeSpan timeout, ServiceControllerStatus wanted, Action<ServiceController> change)
        {
            using (var service = string.IsNullOrEmpty(machineName) ? new ServiceController(serviceName) : new ServiceController(serviceName, machineName))
            {
                if (service.Status != wanted)
                {
                    change(service);
                    service.WaitForStatus(wanted, timeout == default(TimeSpan) ? DefaultTimeout : timeout);
                }
                return service.Status == wanted;
            }
        }
    }
}
