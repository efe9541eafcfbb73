/*
 * Decides whether a file is skipped, first by a name pattern and then by an optional size range in
 * bytes.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using System.Text.RegularExpressions;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
   public class FilterHelper
    {
        public static bool IgnoreFile(BaseLocationConfiguration baseLocation, string fileName, long sizeInBytes)
        {
            // An empty or whitespace Filter lets every name through. Otherwise the name must match
            // the pattern, ignoring case and unescaped pattern whitespace.
            if (!string.IsNullOrWhiteSpace(baseLocation.Filter) && !Regex.IsMatch(fileName, baseLocation.Filter, RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase))
            {
                return true;
            }
            if (baseLocation.FilterSizeEnabled)
            {
                // When Max is below Min, the pair becomes an excluded band. With Min 100 and Max
                // 10, a 50-byte file is ignored, while 5 or 200 bytes pass.
                if (baseLocation.FilterSizeMax < baseLocation.FilterSizeMin) {
                    if (baseLocation.FilterSizeMax < sizeInBytes && sizeInBytes < baseLocation.FilterSizeMin)
                    {
                        //ignore this file since it is inside of the excluded range.
                        return true;
                    }
                }
                else
                {
                    // Here both bounds are inclusive: with Min 10 and Max 100, sizes 10 through
                    // 100 are kept.
                    if (sizeInBytes < baseLocation.FilterSizeMin || baseLocation.FilterSizeMax < sizeInBytes)
                    {
                        //ignore this file since it is outside of target range.
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
