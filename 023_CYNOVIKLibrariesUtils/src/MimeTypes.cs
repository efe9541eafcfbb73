using System.Web;

namespace CYNOVIK.Libraries.Utils
{
    /// <summary>
    /// The content type of a stored custom-value file.
    /// </summary>
    public static class MimeTypes
    {
        /// <summary>
        /// Taken from the file name's extension; an unknown one gives application/octet-stream.
        /// </summary>
        public static string GetContentType(string fileName, byte[] file)
        {
            return MimeMapping.GetMimeMapping(fileName);
        }
    }
}
