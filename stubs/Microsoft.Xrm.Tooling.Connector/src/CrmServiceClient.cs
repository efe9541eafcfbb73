// Stands in for Microsoft.Xrm.Tooling.Connector.CrmServiceClient (XrmTooling, not served by any
// registry): the members the Dynamics CRM agent calls. Instead of a CRM organization service it
// answers from an organization kept in a folder (see CrmOrganization): the connection string's
// Url names the folder, its Username/Password must match the folder's organization.json.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient
    {
        private readonly CrmOrganization _organization;

        /// <summary>
        /// Only the Url, Username and Password keys are used. Any other key, such as AuthType, is
        /// parsed and then ignored, whereas the library's client uses those keys to choose how to
        /// connect.
        /// </summary>
        public CrmServiceClient(string crmConnectionString)
        {
            try
            {
                var values = crmConnectionString.Split(';')
                    .Select(p => p.Split(new[] { '=' }, 2))
                    .Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                values.TryGetValue("Url", out string url);
                values.TryGetValue("Username", out string username);
                values.TryGetValue("Password", out string password);

                var organization = CrmOrganization.Open(url);
                if (!organization.Authenticate(username, password))
                {
                    throw new UnauthorizedAccessException(string.Format("The user '{0}' could not log on to {1}", username, url));
                }
                _organization = organization;
            }
            catch (Exception ex)
            {
                LastCrmException = ex;
                LastCrmError = "Unable to Login to Dynamics CRM: " + ex.Message;
            }
        }

        public string LastCrmError { get; private set; } = "";

        public Exception LastCrmException { get; private set; }

        public bool IsReady { get { return _organization != null; } }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            EnsureReady();
            if (request is RetrieveVersionRequest)
            {
                var response = new RetrieveVersionResponse();
                response.Results["Version"] = _organization.Info.Version;
                return response;
            }
            if (request is RetrieveDeploymentLicenseTypeRequest)
            {
                var response = new RetrieveDeploymentLicenseTypeResponse();
                response.Results["licenseType"] = _organization.Info.LicenseType;
                return response;
            }
            if (request is RetrieveLicenseInfoRequest)
            {
                var response = new RetrieveLicenseInfoResponse();
                response.Results["AvailableCount"] = _organization.Info.AvailableCount;
                response.Results["GrantedLicenseCount"] = _organization.Users().Count(u => u.GetAttributeValue<bool?>("islicensed") == true && u.GetAttributeValue<bool?>("isdisabled") != true);
                return response;
            }
            // Only these three requests get an answer here, and any other request throws
            // NotSupportedException, whereas the library's client passes every request on to the
            // organization service.
            throw new NotSupportedException("The stand-in organization does not execute " + request.RequestName);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            EnsureReady();
            var expression = query as QueryExpression;
            if (expression == null)
            {
                // FetchExpression and QueryByAttribute queries throw here, though the library's
                // client accepts any QueryBase.
                throw new NotSupportedException("The stand-in organization runs QueryExpression queries only");
            }
            return QueryRunner.Run(_organization.Entities(expression.EntityName), expression);
        }

        private void EnsureReady()
        {
            if (_organization == null)
            {
                throw new InvalidOperationException(LastCrmError, LastCrmException);
            }
        }
    }
}
