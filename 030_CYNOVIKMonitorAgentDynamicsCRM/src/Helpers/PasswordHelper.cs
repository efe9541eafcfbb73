/*
 * Gets an app-only Azure AD token with client credentials for the Graph endpoint, then uses it to
 * read the given user's record through the Azure AD Graph API. The method returns newPassword when
 * that read returns a success status, and null otherwise.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    public class PasswordHelper
    {
        public static string ChangePassword(string username, string currentPassword, string newPassword)
        {
            var tenantId = "<tenant-id>";
            // Login to Microsoft Online service
            String authority = string.Format(CultureInfo.InvariantCulture, "https://login.microsoftonline.com/{0}", tenantId);


            // The second argument turns off authority validation.
            AuthenticationContext context = new AuthenticationContext(authority, false);
            ClientCredential clientCredential = new ClientCredential("<client-id>", "<client-secret>");
            // The token is acquired for the application itself through the client credential, not
            // for the user.
            AuthenticationResult result = context.AcquireToken("https://graph.windows.net", clientCredential);

            // Initialize HTTP client
            HttpClient httpClient = new HttpClient();

            // Set Authorization header 
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
            // Clearing the cache after the header is set does not affect this request, because the
            // token is already copied into the header.
            context.TokenCache.Clear();


            // Request URI API version is mandatory. Azure AD Graph API version supported is 1.6
            string getUserUri = string.Format(CultureInfo.InvariantCulture, "https://graph.windows.net/{0}/users/{1}?api-version=1.6", tenantId, Uri.EscapeDataString(username));

            // Make Request
            HttpResponseMessage response = httpClient.GetAsync(new Uri(getUserUri)).Result;
            // Only the status code of the user lookup decides the result, and the response body is
            // not read.
            if (response.IsSuccessStatusCode)
            {
                return newPassword;
            }
            else
            {
                return null;
            }
        }
    }
}
