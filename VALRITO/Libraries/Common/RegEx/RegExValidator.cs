using System;
using System.Text.RegularExpressions;

namespace VALRITO.Libraries.Common.RegEx
{
    /// <summary>
    /// Checks the regular expressions users type into settings before they are saved.
    /// </summary>
    public static class RegExValidator
    {
        /// <summary>
        /// True when the pattern is a valid .NET regular expression; null or empty is not.
        /// </summary>
        public static bool IsRegExValid(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                return false;

            try
            {
                new Regex(pattern);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
