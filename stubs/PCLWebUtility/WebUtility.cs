// Stand-in for PCLWebUtility.WebUtility (the PCLWebUtility package is not served): URL decoding and
// encoding, handed on to the framework's System.Net.WebUtility.
namespace PCLWebUtility
{
    public static class WebUtility
    {
        public static string UrlDecode(string encodedValue)
        {
            return System.Net.WebUtility.UrlDecode(encodedValue);
        }

        public static string UrlEncode(string value)
        {
            return System.Net.WebUtility.UrlEncode(value);
        }
    }
}
