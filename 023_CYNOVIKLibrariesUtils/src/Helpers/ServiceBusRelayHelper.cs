/*
 * Builds a Shared Access Signature token by HMAC-SHA256-signing the URL-encoded resource URI and
 * an expiry under the key, then formatting URI, signature, expiry and key name into one string.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Debug = System.Diagnostics.Debug;

namespace CYNOVIK.Libraries.Utils.Helpers
{
    public static class ServiceBusRelayHelper
    {
        public static string CreateToken(string resourceUri, string keyName, string key)
        {
            var timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1);
            var week = 60 * 60 * 24 * 7;
            // Expiry is whole Unix seconds plus 604800 (one week), so the token lapses seven days
            // after creation.
            var expiry = Convert.ToString((int) timeSpan.TotalSeconds + week);
            string stringToSign = HttpUtility.UrlEncode(resourceUri) + "\n" + expiry;

            var sasKey = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            var signature = Convert.ToBase64String(sasKey.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            var sasToken = string.Format(CultureInfo.InvariantCulture, "SharedAccessSignature sr={0}&sig={1}&se={2}&skn={3}",
                HttpUtility.UrlEncode(resourceUri), HttpUtility.UrlEncode(signature), expiry, keyName);

            return sasToken;
        }
    }
}
