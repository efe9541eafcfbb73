using System;
using System.Security.Principal;
using System.ServiceProcess;
using CYNOVIK.Libraries.Core;
using System.Configuration;

namespace CYNOVIK.Libraries.Service
{
    /// <summary>
    /// Base class for Windows services that share one configuration connection string and user
    /// identity across the system parameter and audit managers.
    /// </summary>
    public class IMServiceBase : ServiceBase
    {
        /// <summary>
        /// System Parameter Manager instance object reference
        /// </summary>
        protected readonly SystemParameterManager systemParameterManager;

        /// <summary>
        /// Audit Manager instance object reference
        /// </summary>
        protected readonly AuditManager auditManager;

        /// <summary>
        /// Detect windows identity for user context from windows service under which it is running
        /// </summary>
        protected readonly string currentUser;

        protected string connectionString;

        /// <summary>
        /// Assembly version number
        /// </summary>
        protected readonly string _version;

        /// <summary>
        /// IMServiceBase constructor
        /// </summary>
        public IMServiceBase(Type typeOfService)
        {
            currentUser = WindowsIdentity.GetCurrent().Name;
            // The named connection string must exist in the application config, otherwise the
            // indexer yields null and the constructor throws before any manager is created.
            connectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;
            _version = typeOfService.Assembly.GetName().Version.ToString();
            // Both managers are built after currentUser and connectionString are set, since they
            // take those values.
            systemParameterManager = new SystemParameterManager(connectionString, currentUser);            
            auditManager = new AuditManager(connectionString, currentUser);            
        }
    }
}
