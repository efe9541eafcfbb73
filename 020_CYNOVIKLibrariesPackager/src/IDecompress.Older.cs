using System.IO;

namespace CYNOVIK.Libraries.Packager
{
    /// <summary>
    /// the purpose of this interface is to support debugging without a BizTalk server environment.  This will allow
    /// the use of the BizTalk assemblies on-demand when running in an MDR, and passing in a test stub during
    /// development and unit testing.
    /// </summary>
    internal interface IDecompress
    {
        /// <summary>
        /// Returns an empty string for null or empty input instead of failing.
        /// </summary>
        string DecompressMessage(byte[] bytes);

        StreamReader DecompressMessageStreamReader(byte[] bytes);

        /// <summary>
        /// Returns null for null or empty input, so callers must check before reading.
        /// </summary>
        Stream DecompressMessageStream(byte[] bytes);
    }
}
