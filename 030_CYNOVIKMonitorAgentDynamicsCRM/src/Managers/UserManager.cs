/*
 * Asks Dynamics CRM for user data through the connection manager it shares with its base class,
 * sending a GET request for "accounts" at API version 8.1.
 */
using VALRITO.Libraries.Api;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.DynamicsCRM.Helpers;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Managers
{
    public class UserManager : _BaseManager
    {
        /// <summary>
        /// Hands the connection manager to the base class by reference, where GetUsers reaches it
        /// as _dynamicsCrmManagerManager.
        /// </summary>
        public UserManager(ref DynamicsCrmConnectionManager dynamicsCrmManagerManager) :
            base(ref dynamicsCrmManagerManager)
        { }

        public List<object> GetUsers()
        {
            
            string url = string.Format("accounts");

            // The third argument is passed as null.
            ApiResponse resultResponse = _dynamicsCrmManagerManager.GetRequest(url, ApiVersion.v8_1, null);

            return null;
        }
    }
}
