/*
 * Builds the monitoring Resource that reports the license state of a Dynamics CRM instance.
 * ConvertToResource starts from an Ok resource in the ResourcesInUse category and reads license
 * data through LicenseInformation for the instance. It then passes that data, with the configured
 * LicenseUsage thresholds, to EvaluateStatus, which picks the status and the log text. The else
 * branch sets Unknown and a logon message, adding the inner exception text when the recorded error
 * is a MessageSecurityException.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Models.Generic.Metrics.Interfaces;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    /// <summary>
    /// Functions to collect and evaluate the license size of the current Dynamics CRM instance.
    /// </summary>
    public static class LicenseInformationHelper
    {
        private const string NAME = "License";

        /// <summary>
        /// Converts the DynamicsCRM data model to Resource data contract
        /// </summary>
        /// <param name="crm">Object that holds information about the object</param>
        /// <returns>Resource data contract object.</returns>
        internal static Resource ConvertToResource(ref ExtendedServiceSettings _settings, DynamicsCRMObject crm)
        {
            // The resource starts as Ok with an empty description, and the fields below overwrite
            // these.
            Resource res = new Resource
            {
                Name = NAME,
                Description = "",
                CategoryId = DynamicsCRMCategories.ResourcesInUse,
                StatusCode = ResourceStatusCode.Ok,
                ApplicationId = crm.ApplicationId
            };


            var dynamicsLicenseInfo = new LicenseInformation(crm.DynamicsInstance);
            if (dynamicsLicenseInfo != null)
            {
                res.Description = String.Format("License Type : {0}", dynamicsLicenseInfo.LicenseType);

                string logText = "";
                // EvaluateStatus may return Unknown here, not only Ok, Warning or Critical, if the
                // instance has no LicenseUsage settings.
                res.StatusCode = EvaluateStatus(crm.LicenseUsage, dynamicsLicenseInfo, out logText);
                res.LogText = logText;
            }
            else
            {
                //Can't access the orgservice.
                res.StatusCode = ResourceStatusCode.Unknown;

                // The null check must run first because of short-circuiting. The type test is an
                // exact match, so subclasses of MessageSecurityException fall through to the
                // generic message, and the inner exception is required because its message is the
                // one quoted.
                if (crm.LicenseInformationError != null && crm.LicenseInformationError.Exception.GetType() == typeof(System.ServiceModel.Security.MessageSecurityException) && crm.LicenseInformationError.Exception.InnerException != null)
                {
                    res.LogText = String.Format("The Monitor Agent could not logon and get license information from Dynamics CRM. Check the Organization Uri and credentials for instance with name '{0}'.\r\nError : '{1}', see diagnostic log for more information", crm.Name, crm.LicenseInformationError.Exception.InnerException.Message);
                }
                else
                {
                    res.LogText = "The Monitor Agent could not logon and get license information from Dynamics CRM, see diagnostic log for more information";
                }

                
            }

            return res;
        }

        /// <summary>
        /// Evaluates the usage of licences based on the licenceset
        /// </summary>
        internal static ResourceStatusCode EvaluateStatus(LicenseUsage licenseUsage, LicenseInformation licenseInformation, out string logText)
        {

            // With no threshold crossed, the result stays Ok with an empty log text; this includes
            // EvaluationType None, which neither branch handles.
            logText = "";
            ResourceStatusCode resourceStatusCode = ResourceStatusCode.Ok;
            if (licenseUsage != null)
            {
                // The error limit is tested first, so a count above both limits reports Critical.
                // The comparison is strict: with ErrorLimit 100 and WarningLimit 90, a count of 95
                // gives Warning, 101 gives Critical, and 100 gives Warning.
                if (licenseUsage.EvaluationType == LicenseEvaluationType.Used)
                {
                    if (licenseInformation.UsingCount > licenseUsage.ErrorLimit)
                    {
                        logText = String.Format("Error the number of used licenses is above the threshold of {0}", licenseUsage.ErrorLimit);
                        resourceStatusCode = ResourceStatusCode.Critical;
                    }
                    else if (licenseInformation.UsingCount > licenseUsage.WarningLimit)
                    {
                        logText = String.Format("Warning the number of used licenses is above the threshold of {0}", licenseUsage.WarningLimit);
                        resourceStatusCode = ResourceStatusCode.Warning;
                    }
                }

                // Free licenses are computed as AvailableCount minus UsingCount. With 50 available
                // and 45 used, 5 are free, so ErrorLimit 3 and WarningLimit 10 give Warning. Only
                // one of the two blocks can match, because EvaluationType holds a single value.
                if (licenseUsage.EvaluationType == LicenseEvaluationType.Free)
                {
                    if (((licenseInformation.AvailableCount - licenseInformation.UsingCount) < licenseUsage.ErrorLimit))
                    {
                        logText = String.Format("Error the number of free licenses is below the threshold of {0}", licenseUsage.ErrorLimit);
                        resourceStatusCode = ResourceStatusCode.Critical;
                    }
                    else if (((licenseInformation.AvailableCount - licenseInformation.UsingCount) < licenseUsage.WarningLimit))
                    {
                        logText = String.Format("Warning the number of free licenses is below the threshold of {0}", licenseUsage.WarningLimit);
                        resourceStatusCode = ResourceStatusCode.Warning;
                    }
                }

            }
            else
            {
                // Missing thresholds are reported as Unknown instead of being checked against
                // defaults.
                logText = "The settings for the Agent is not correct verify that the FreeLicenseLimit and UsedLicenseLimit are set";
                resourceStatusCode = ResourceStatusCode.Unknown;
            }

            return resourceStatusCode;
        }
    }
}
