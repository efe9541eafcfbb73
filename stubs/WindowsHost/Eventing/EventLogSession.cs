// Stand-in for System.Diagnostics.Eventing.Reader.EventLogSession (namespace WindowsHost.Eventing.Reader: the reference assemblies hold the Windows one, Mono has none) (Windows only; missing in Mono).
using System;
namespace WindowsHost.Eventing.Reader
{
    public class EventLogSession : IDisposable
    {
        public EventLogSession(string server)
        {
            Server = server;
        }

        public string Server { get; private set; }

        public void Dispose()
        {
        }
    }
}
