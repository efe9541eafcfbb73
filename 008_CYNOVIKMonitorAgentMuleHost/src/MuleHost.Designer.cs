namespace CYNOVIK.MonitorAgent.MuleHost
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class App : global::System.Configuration.ApplicationSettingsBase
    {
        
        private static App defaultInstance = ((App)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new App())));
        
        public static App Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}

namespace CYNOVIK.MonitorAgent.MuleHost
{
    using System;
    using System.Linq;
    using System.ServiceProcess;

    /// <summary>
    /// Service host for the Mule monitoring service.
    /// </summary>
    public static class Service
    {
        private static void Main(string[] args)
        {
            var rdpInteractive = Environment.UserInteractive;

            if (!rdpInteractive)
            {
                ServiceBase[] servicesToRun;
                servicesToRun = new ServiceBase[]
                    {
                        new MuleHost() 
                    };
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                try
                {
                    MuleHost myService = null;

                    Console.WriteLine("CYNOVIK.MonitorAgent.Mule");
                    Console.WriteLine("In console mode");

                    if (args != null && args.Count() > 0)
                    {
                        var stringLength = "/setenvironment=".Length;

                        foreach (var item in args)
                        {
                            if (item.ToLower().Contains("/setenvironment="))
                            {
                                MuleHost.SetEnvironment(item.Substring(stringLength).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + item.Substring(stringLength).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");
                        myService = new MuleHost();
                        myService.Init();
                        Console.Write("OK!\r\n");
                    }

                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    if (myService != null)
                    {
                        myService.Stop();
                    }
                }
                catch (Exception eG)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(eG.ToString());
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);
                    throw;
                }
            }
        }
    }
}
