// Stand-in for System.Diagnostics.Eventing.Reader.EventLogQuery (namespace WindowsHost.Eventing.Reader: the reference assemblies hold the Windows one, Mono has none) and PathType (Windows only).
using System;
namespace WindowsHost.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        public string Path { get; private set; }

        public string Query { get; private set; }

        public EventLogSession Session { get; set; }

        public bool ReverseDirection { get; set; }
    }
}
