using System.IO;
using System.IO.Compression;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Libraries.Utils
{
    /// <summary>
    /// GZip of whole byte arrays, as custom-value files, configuration backups and the Log API's
    /// message bodies are stored and sent.
    /// </summary>
    public static class GZipCompressor
    {
        public static byte[] Compress(byte[] bytes)
        {
            using (var compressed = Streams.Compress(new MemoryStream(bytes)))
            {
                return compressed.ToArray();
            }
        }

        /// <summary>
        /// Throws InvalidDataException when the bytes are not gzip.
        /// </summary>
        public static byte[] Decompress(byte[] bytes)
        {
            using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
