/*
 * Describes one install environment: three web applications, two Windows services, a configuration
 * database and a list of logging databases. The constructor creates the web application and
 * service objects, while the database properties stay null until assigned. Each Parse method
 * builds a new WindowsService, WebApplication or Database from a dynamic object with camel-case
 * members such as version and server, and returns it instead of setting a property here.
 */
#region NameSpace

using Newtonsoft.Json;
using System;
using System.Collections.Generic;

#endregion

namespace CYNOVIK.Libraries.Model.Update
{
    #region Class [ IMEnvironment ]
    
    /// <summary>
    /// Class containing environment details to be used in Install Manager.
    /// </summary>
    public class IMEnvironment
    {
        #region Constructor(s)

        public IMEnvironment()
        {
            WebClient = new WebApplication();
            WebAPI = new WebApplication();
            LogAPI = new WebApplication();

            LoggingService = new WindowsService();
            MonitoringService = new WindowsService();
        }

        #endregion

        #region Public Methods

        #region Parse WindowsService

        public WindowsService ParseWindowsService(dynamic obj)
        {
            WindowsService ws = new WindowsService();

            // The version text must parse, for example "2.1" gives Major 2 and Minor 1; a missing
            // or malformed value throws and the whole parse fails.
            ws.Version = Version.Parse((string)obj.version);
            ws.MachineName = obj.machineName;
            ws.ServiceName = obj.serviceName;
            ws.Server = obj.server;
            ws.InstallationPath = obj.installationPath;
            // Any exception while reading the two account fields is swallowed, leaving them unset,
            // whereas the fields above still throw.
            try
            {
                ws.ServiceAccountName = obj.serviceAccountName;
                ws.ServiceAccountPassword = obj.serviceAccountPassword;
            }
            catch
            {
                
            }


            return ws;
        }

        #endregion

        #region Parse WebApplication

        public WebApplication ParseWebApplication(dynamic obj)
        {
            WebApplication wa = new WebApplication();

            wa.ApplicationPool = obj.applicationPool;
            wa.Server = obj.server;
            wa.VirtualPath = obj.virtualPath;
            wa.InstallationPath = obj.installationPath;
            wa.Version = Version.Parse((string)obj.version);

            return wa;
        }

        #endregion

        #region Parse Database

        public Database ParseDatabase(dynamic obj)
        {
            Database db = new Database();

            db.Server = obj.server;
            db.Name = obj.name;
            // Unlike the other parsers, version is assigned as read, without Version.Parse.
            db.Version = obj.version;

            return db;
        }

        #endregion 

        #endregion

        #region Public Properties

        public string Id { get; set; }

        public string Description { get; set; }

        public Version Version { get; set; }

        public WebApplication WebClient { get; set; }

        public WebApplication WebAPI { get; set; }

        public WebApplication LogAPI { get; set; }

        public WindowsService LoggingService { get; set; }

        public WindowsService MonitoringService { get; set; }

        public Database ConfigurationDatabase { get; set; }

        /// <summary>
        /// Neither database property is created by the constructor, so callers must assign them
        /// before use.
        /// </summary>
        public List<Database> LoggingDatabase { get; set; }

        #endregion
    }
    
    #endregion
}
