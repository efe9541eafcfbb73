using System;
using System.Security.Principal;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using VALRITO.Libraries.Service.WorkItems;

namespace VALRITO.Libraries.Service.Core
{
    /// <summary>
    /// The core of a service: its settings, the Windows identity it runs as, the version of the
    /// assembly that holds serviceType, and the controller of its work items.
    /// </summary>
    public abstract class WorkItemControllerServiceCore : Log4NetLogger
    {
        protected IServiceSettings _settings;

        protected readonly string _currentUser;

        protected readonly string _version;

        protected WorkItemController workItemController = new WorkItemController();

        protected WorkItemControllerServiceCore(Type serviceType, ref IServiceSettings settings)
            : base(ref settings)
        {
            _settings = settings;
            _currentUser = WindowsIdentity.GetCurrent().Name;
            _version = serviceType.Assembly.GetName().Version.ToString();
        }
    }
}
