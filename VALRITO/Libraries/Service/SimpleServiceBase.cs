using System.ServiceProcess;

namespace VALRITO.Libraries.Service
{
    /// <summary>
    /// A Windows service that is set up by its own Init: the service's start calls it, and a
    /// console host calls it directly.
    /// </summary>
    public abstract class SimpleServiceBase : ServiceBase
    {
        protected SimpleServiceBase(string serviceName)
        {
            ServiceName = serviceName;
        }

        public abstract void Init();
    }
}
