using System;
using System.Collections.Generic;

namespace VALRITO.Libraries.Common.EDI
{
    /// <summary>
    /// Reads well-known values out of a message's context properties (property name to value).
    /// </summary>
    public static class DataDictionary
    {
        /// <summary>
        /// The value under the key as text; null when the key is missing or holds null.
        /// </summary>
        public static string GetStringValueFromDictionary(this IDictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary == null || key == null || !dictionary.TryGetValue(key, out value) || value == null)
                return null;

            return value.ToString();
        }

        /// <summary>
        /// The value under the key as a Guid; Guid.Empty when the key is missing or its value is
        /// not a Guid.
        /// </summary>
        public static Guid GetGuidValueFromDictionary(IDictionary<string, object> dictionary, string key)
        {
            Guid guid;
            return Guid.TryParse(GetStringValueFromDictionary(dictionary, key), out guid) ? guid : Guid.Empty;
        }

        /// <summary>
        /// The value under the key as a whole number; 0 when the key is missing or its value is
        /// not one.
        /// </summary>
        public static long GetLongValueFromDictionary(IDictionary<string, object> dictionary, string key)
        {
            long number;
            return long.TryParse(GetStringValueFromDictionary(dictionary, key), out number) ? number : 0;
        }
    }
}
