using System;
using System.Configuration;
using System.Reflection;
using System.ServiceProcess;
using System.ComponentModel;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using System.Net;
using System.IO;

using CYNOVIK.Service.LoggingService;
using CYNOVIK.Service.LoggingService.Models;

namespace CYNOVIK.Service.LoggingServiceHost
{
    public class LoggingServiceHost : SimpleServiceBase
    {
        const string GallerelLogDatabaseDacPacFileName = "LogDatabase.dacpac";

        Core c;
        LoggingService.BizTalk.Core cb;
        IServiceSettings settings;

        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components;

        public LoggingServiceHost()
            : base("Gallerel Logging Service")
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

        }

        public override void Init()
        {
            // Applies process-wide, so it is set before anything below opens a connection; allows
            // TLS 1.0, 1.1 and 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Resolves the dacpac beside the executable rather than the working directory, which
            // differs when running as a Windows service.
            string executionPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string pathToDacFile = Path.Combine(executionPath, GallerelLogDatabaseDacPacFileName);

            // Fails startup before any settings or cores are created when the dacpac is absent.
            if (!File.Exists(pathToDacFile))
                throw new ArgumentException($"Cannot find Log database DacPac file. FilePath: '{pathToDacFile}'.");


            // Both cache keys are new GUIDs on every Init, so they never match keys from a
            // previous start.
            settings = new ExtendedServiceSettings()
            {
                ServiceName = "Gallerel Logging Service",

                // Get connection string named GallerelConfigDatabase
                ConnectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString,

                // Set to false for production
                EnableDebugOutput = true,

                DefaultCacheTime = 5, // Cache UI list information for 5 minutes. 

                LogDatabaseDacPacFileName = GallerelLogDatabaseDacPacFileName,

                CacheKey_SearchFieldsInMessageTypes_Active = Guid.NewGuid().ToString(),
                CacheKey_SearchFieldsInMessageTypes_Historical = Guid.NewGuid().ToString()
            };

            // Start file related things
            c = new Core(ref settings);

            // Start BizTalk MessageBox related things
            cb = new LoggingService.BizTalk.Core(ref settings);
        }

        protected override void OnStart(string[] args)
        {
            // An exception from Init makes the service start fail.
            Init();
        }

        protected override void OnStop()
        {
            // Both fields are assigned only in Init, so this relies on Init having completed.
            c.Stop();
            cb.Stop();
        }

        /// <summary> 
        ///     Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"> true if managed resources should be disposed; otherwise, false. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
        #endregion
    }
}
