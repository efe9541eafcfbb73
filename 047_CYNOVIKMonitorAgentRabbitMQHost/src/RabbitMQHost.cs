/*
 * Runs the RabbitMQ monitor agent either as a Windows service or interactively from a console.
 * Init checks for and reads the JSON settings file, upgrades it to the latest version, and
 * rewrites the file only when that upgrade changed the version. It then copies the model into the
 * shared _settings, builds the core worker, verifies the environment and hosts a
 * RabbitMQ.ServiceApi instance as a WCF service. In console mode, /setenvironment= arguments
 * rewrite the settings file's Environment value instead of starting the service.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using VALRITO.Libraries.Service.Models;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.MonitorAgents.Core;
using System.Configuration;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;

namespace CYNOVIK.MonitorAgent.RabbitMQHost
{
    //Host
    public partial class RabbitMQHost : MonitorAgentHostServiceBase
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components = null;

        public RabbitMQHost()
            : base("RabbitMQ", typeof(RabbitMQ.ServiceApi), new ServiceSettings())
        {
            InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                LogInformation("Init");

                VerifyIfSettingsFileExists("SettingsFile");
                //Deserialize settings file
                var oSettings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                // The version is captured first so the file is written back only when
                // RefreshToLatestVersion changed it; a file that is already current is left as it
                // is.
                var versionBefore = oSettings.Version;
                oSettings = RabbitMQ.Core.RefreshToLatestVersion(oSettings);
                if (versionBefore != oSettings.Version)
                {
                    ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(oSettings);
                }

                // Setting the ServiceSettings
                RabbitMQ.ServiceApi.UpdateServiceSettingsFromModel(ref _settings, oSettings);
                    
                // Built only after _settings has been filled from the settings model, so the
                // worker receives the loaded values.
                var coreUnitMonitorOutBoundWorker = new RabbitMQ.Core(ref _settings);

                VerifyEnvironment();

                //Update the settings object for this instance of the service
                var unitMonitorServiceApiInstance = new RabbitMQ.ServiceApi(
                   _version,
                   ref _apiConnection,
                   _currentUser,
                   ref _settings);

                //Host the WCF service
                StartWebServiceHost(typeof(RabbitMQ.ServiceApi), unitMonitorServiceApiInstance);
            }
            catch (ConfigurationErrorsException err)
            {
                // Both handlers log and then rethrow, so the failure still reaches ServiceBase or
                // the console loop in Main.
                LogError("Failed to start the service due to a configuration error", err);
                throw err;
            }
            catch (Exception err)
            {
                LogError("Failed to start the service due to a error", err);
                throw err;
            }
        }

        /// <summary>
        /// Set the environment for the settings file
        /// </summary>
        public static void SetEnvironment(string environment)
        {
            // Read-modify-write of the whole settings file: only Environment is replaced, and
            // every other value is written back as it was read.
            var settings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            settings.Environment = environment;
            ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(settings);
        }

        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit Dispose call, not when disposing is
            // false.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }

    //Service
    public static class Service
    {
        /// <param name="args">Execution arguments</param>
        private static void Main(string[] args)
        {
            // A non-interactive process is run through ServiceBase.Run; an interactive one uses
            // the console path below.
            if (!Environment.UserInteractive)
            {
                var servicesToRun = new ServiceBase[] { new RabbitMQHost() };
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                try
                {
                    RabbitMQHost oRabbitHost = null;

                    Console.WriteLine("CYNOVIK.MonitorAgent.RabbitMQ");
                    Console.WriteLine("In console mode");

                    //Process the parameters
                    if (args != null && args.Count() > 0)
                    {
                        // The prefix is 16 characters long. For "/setenvironment=\"Prod\"",
                        // Substring(16) gives "\"Prod\"", and stripping the quotes leaves Prod.
                        int setEnvironment_Param_Length = "/setenvironment=".Length;
                        //For every parameter
                        foreach (var param in args)
                        {
                            //Environment : Needs to update everything
                            if (param.ToLower().Contains("/setenvironment="))
                            {
                                RabbitMQHost.SetEnvironment(param.Substring(setEnvironment_Param_Length).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + param.Substring(setEnvironment_Param_Length).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        //Try to start the service
                        //Init
                        Console.Write("Starting the service... ");
                        // With no arguments, the service is started in-process just as the service
                        // host would start it.
                        oRabbitHost = new RabbitMQHost();
                        oRabbitHost.Init();

                        Console.Write("OK!\r\n");
                    }

                    // After a /setenvironment= run, oRabbitHost stays null, so the Stop call below
                    // is skipped.
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    //Close
                    if (oRabbitHost != null)
                        oRabbitHost.Stop();
                }
                catch (Exception err)
                {
                    // The error is printed and the process waits for a key before rethrowing, so
                    // the message stays visible before the process ends.
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(err.ToString());
                    Console.WriteLine("Press any key to quit");

                    Console.ReadKey(true);

                    throw;
                }
            }
        }
    }
}
