/*
 * Turns log text into gzip-compressed bytes wrapped in a Transfer record. GetFile compresses one
 * string directly. GetFiles first writes each FileData output as its own entry in an in-memory zip
 * archive, then gzips that whole archive. Both use CopyTo to feed the gzip stream in 4 KB chunks.
 * Both read the compressed bytes only after the gzip stream has been disposed.
 */
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.File;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Helpers
{
    /// <summary>
    /// This class if for attaching file when sending email logs
    /// </summary>
    internal static class FileHelper
    {
        internal static Transfer GetFile(string data, string identifier)
        {
            var result = new Transfer
            {
                ContentType = "application/octet-stream",
                Format = FileFormat.GZipCompressedMimeText,
                Name = string.Format("{0}_output_log.txt", identifier)
            };

            using (var ms = new MemoryStream())
            {
                using (var gzipStream = new GZipStream(ms, CompressionMode.Compress))
                {
                    CopyTo(data.GenerateStreamFromString(), gzipStream);
                }

                // This read must come after the gzip stream is disposed, because disposing flushes
                // its final block and footer into ms. ToArray still works even though disposing
                // the gzip stream also closed ms.
                var compressedData = ms.ToArray();

                // Size is the compressed length, not the length of the original text.
                result.Size = compressedData.Length;
                result.Content = compressedData;
            }

            return result;
        }

        internal static Transfer GetFiles(string name, List<Models.FileData> outputs)
        {
            var result = new Transfer
            {
                ContentType = "application/octet-stream",
                Format = FileFormat.GZipCompressedMimeText,
                Name = string.Format("{0}_output_log.zip", name)
            };

            using (var ms = new MemoryStream())
            {
                using (var gzipStream = new GZipStream(ms, CompressionMode.Compress))
                {
                    // The repacked archive is a separate MemoryStream, so it is closed here
                    // independently of ms.
                    using (var repackedStream = MessagePackageStream(outputs))
                    {
                        try
                        {
                            CopyTo(repackedStream, gzipStream);
                        }
                        finally
                        {
                            repackedStream.Close();
                        }
                    }
                }

                var compressedData = ms.ToArray();

                result.Size = compressedData.Length;
                result.Content = compressedData;
            }

            return result;
        }

        /// <summary>
        /// Returns the archive rewound to position 0, so the caller reads it from the start. The
        /// caller owns the stream and must dispose it.
        /// </summary>
        private static Stream MessagePackageStream(List<Models.FileData> fileList)
        {
            var message = new MemoryStream();
            var zipStream = new ZipOutputStream(message);

            foreach (var item in fileList)
            {
                // Each entry name is the item's Filename plus the _output_log.txt suffix, and each
                // entry carries the item's timestamp.
                var entry = new ZipEntry(string.Format("{0}_output_log.txt", item.Filename)) { DateTime = item.DateTime };

                zipStream.PutNextEntry(entry);
                StreamUtils.Copy(item.Output.GenerateStreamFromString(), zipStream, new byte[4096]);
                zipStream.CloseEntry();
            }

            // With IsStreamOwner set to false, Close writes the zip central directory without
            // closing message, which still has to be returned and read.
            zipStream.IsStreamOwner = false;
            zipStream.Close();

            message.Position = 0;
            return message;
        }

        private static void CopyTo(Stream src, Stream dest)
        {
            var bytes = new byte[4096];

            int cnt;

            // Copies until Read returns 0 at end of stream, so an empty source writes nothing.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }
    }
}
