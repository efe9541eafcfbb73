using System;
using System.IO;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// string.Format under the name the agents call.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// True when both strings hold the same text; two nulls are equal, a null and a string are
        /// not. The comparison is case-sensitive unless ignoreCase is set.
        /// </summary>
        public static bool Compare(this string value1, string value2, bool ignoreCase = false)
        {
            return string.Compare(value1, value2, ignoreCase) == 0;
        }

        /// <summary>
        /// A readable stream over the UTF-8 bytes of the text, positioned at its start.
        /// </summary>
        public static MemoryStream GenerateStreamFromString(this string value)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(value);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
    }
}
