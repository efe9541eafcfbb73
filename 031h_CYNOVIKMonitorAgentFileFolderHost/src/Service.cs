using System;

namespace CYNOVIK.MonitorAgent.FileFolderHost
{
    public class Service
    {
        /// <summary>
        /// Runs as a Windows service (mono-service); from a console it starts the agent until a
        /// key is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                System.ServiceProcess.ServiceBase.Run(new FileFolderHost());
                return;
            }

            var serviceHost = new FileFolderHost();
            serviceHost.Init();
            Console.WriteLine("CYNOVIK.MonitorAgent.FileFolder started. Press any key to quit");
            Console.ReadKey(true);
            serviceHost.Stop();
        }
    }
}
