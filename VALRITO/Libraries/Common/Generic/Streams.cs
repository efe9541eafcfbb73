using System.IO;
using System.IO.Compression;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// Stream helpers.
    /// </summary>
    public static class Streams
    {
        /// <summary>
        /// GZip-compresses the stream from its current position to its end into a new memory
        /// stream, rewound to its start. The source stream is read but not closed.
        /// </summary>
        public static MemoryStream Compress(Stream source)
        {
            var output = new MemoryStream();
            // leaveOpen keeps the output usable; disposing the GZipStream writes its footer.
            using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
            {
                source.CopyTo(gzip);
            }

            output.Position = 0;
            return output;
        }
    }
}
