using System;
using System.Text.RegularExpressions;

namespace VALRITO.Libraries.Common.RegEx
{
    public static class RegExValidator
    {
        /// <summary>Whether the text is a regular expression .NET can build.</summary>
        public static bool IsRegExValid(string pattern)
        {
            if (pattern == null)
            {
                return false;
            }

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
