using System;

namespace CYNOVIK.Libraries.Utils.Extensions
{
    /// <summary>
    /// Extension define for string.
    /// Note: All extension in this class must handle cases when Argument is null or Empty!
    /// Please make sure to create unit test for all scenario.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// Retrieves ServiceBusRelay setting for specify key in the XAPIKey string.
        /// </summary>
        /// <param name="xApiKey">The XAPIKey to parse.</param>
        /// <param name="key">The key to retrieve value.</param>
        /// <returns>string value</returns>
        public static string GetServiceBusRelayAuthenticationValue(this string xApiKey, string key)
        {
            // Returns empty when xApiKey is null, empty or whitespace, or when no segment has the
            // key.
            var value = string.Empty;

            if (!string.IsNullOrWhiteSpace(xApiKey))
            {
                var splitStrings = xApiKey.Split(';');
                foreach (var splitString in splitStrings)
                {
                    // The match ignores case and takes the first segment only. Spaces are not
                    // trimmed, so " Name=v" is not found for "Name". The key must not be null.
                    if (splitString.ToLower().StartsWith(string.Format("{0}=", key.ToLower())))
                    {
                        // The limit of 2 keeps any later '=' in the value, so "Name=ab=c" gives
                        // "ab=c".
                        var keyValueFormat = splitString.Split(new[] { '=' }, 2);
                        value = keyValueFormat[1];
                        break;
                    }
                }
            }

            return value;
        }
    }
}
