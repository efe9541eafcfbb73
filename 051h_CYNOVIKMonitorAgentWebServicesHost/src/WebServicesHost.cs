using System;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.WebServices.Models;

namespace CYNOVIK.MonitorAgent.WebServicesHost
{
    /// <summary>
    /// The Web Services agent's Windows service: its Core reads the settings, starts the web
    /// request work items and serves the API.
    /// </summary>
    public class WebServicesHost : SimpleServiceBase
    {
        private WebServices.Core _core;

        public WebServicesHost() : base("Web Services")
        {
        }

        public override void Init()
        {
            IServiceSettings settings = new ExtendedServiceSettings { ServiceName = ServiceName };
            _core = new WebServices.Core(ref settings);
        }

        protected override void OnStart(string[] args)
        {
            Init();
        }

        protected override void OnStop()
        {
            _core?.Stop();
        }

        /// <summary>
        /// Runs as a Windows service (mono-service); from a console it starts the agent until a
        /// key is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                Run(new WebServicesHost());
                return;
            }

            var serviceHost = new WebServicesHost();
            serviceHost.Init();
            Console.WriteLine("CYNOVIK.MonitorAgent.WebServices started. Press any key to quit");
            Console.ReadKey(true);
            serviceHost.OnStop();
        }
    }
}
